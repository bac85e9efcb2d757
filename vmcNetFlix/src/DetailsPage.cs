/*
 * Holds the bindable state of a details view: title, summary, command list, metadata text, MPAA
 * value, rating, genre and background image. Each setter stores a new value only when it differs
 * from the current one. It then raises a change notification named after the property through FPC,
 * which makes sure the notification is raised on the Media Center application thread.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using Common.Torteno.Utilities.NetFlixAPI;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  public class DetailsPage : ModelItem
  {
    private string title;
    public string Title
    {
      get
      {
        return title;
      }
      set
      {
        if (title != value)
        {
          title = value;
          FPC("Title");
        }
      }
    }

    private string summary;
    public string Summary
    {
      get
      {
        return summary;
      }
      set
      {
        if (summary != value)
        {
          // The stored summary is HTML-decoded, so "Tom &amp; Jerry" is kept as "Tom & Jerry"; the
          // inequality test above compares the raw incoming text against that decoded copy.
          summary = HttpUtility.HtmlDecode(value);
          FPC("Summary");
        }
      }
    }

    private IList commands;
    public IList Commands
    {
      get
      {
        return commands;
      }
      set
      {
        if (commands != value)
        {
          commands = value;
          FPC("Commands");
        }
      }
    }

    private string metadata;
    public string Metadata
    {
      get
      {
        return metadata;
      }
      set
      {
        if (metadata != value)
        {
          metadata = value;
          FPC("Metadata");
        }
      }
    }

    private string mpaa;
    public string Mpaa
    {
      get
      {
        return mpaa;
      }
      set
      {
        if (mpaa != value)
        {
          mpaa = value;
          FPC("Mpaa");
        }
      }
    }

    private string rating;
    public string Rating
    {
      get
      {
        return rating;
      }
      set
      {
        if (rating != value)
        {
          rating = value;
          FPC("Rating");
        }
      }
    }

    private string genre;
    public string Genre
    {
      get
      {
        return genre;
      }
      set
      {
        if (genre != value)
        {
          genre = value;
          FPC("Genre");
        }
      }
    }

    private Image backgroundImage;
    public Image BackgroundImage
    {
      get
      {
        return backgroundImage;
      }
      set
      {
        if (backgroundImage != value)
        {
          backgroundImage = value;
          FPC("BackgroundImage");
        }
      }
    }

    /// <summary>
    /// Takes object rather than string so it fits DeferredHandler. Off the application thread it
    /// re-queues itself through DeferredInvoke with a one-tick delay, and the queued call then runs
    /// on the application thread and takes the first branch.
    /// </summary>
    internal void FPC(object Val)
    {
      String s = (String)Val;
      if (Application.IsApplicationThread)
        base.FirePropertyChanged(s);
      else
        Application.DeferredInvoke(new DeferredHandler(this.FPC), s, new TimeSpan(1L));
    }
  }
}
