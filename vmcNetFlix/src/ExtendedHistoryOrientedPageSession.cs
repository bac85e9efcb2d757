/*
 * Extends the history-oriented page session so a page can be loaded by calling LoadPage directly
 * instead of through the session's usual page navigation.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  public class ExtendedHistoryOrientedPageSession : HistoryOrientedPageSession
    {
        //History oriented methods
        public void GoToPageWithoutHistory(string source,IDictionary<string, Object> uiProperties)
        {
            LoadPage(source, null, uiProperties);
        }
    }
}
