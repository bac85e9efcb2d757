using System.Web;
using Common.Torteno.Utilities.NetFlixAPI;
using Common.Utilities;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  /// <summary>
  /// EpisodePage manages the state for the EpisodePage view.
  /// </summary>
  public class EpisodePage : ContentPage
  {
    /// <summary>
    /// Setting ParentID notifies bound views only when the value differs, so assigning the same ID
    /// again raises nothing.
    /// </summary>
    private long parentID;
    public long ParentID
    {
      get
      {
        return parentID;
      }
      set
      {
        if (parentID != value)
        {
          parentID = value;
          FPC("ParentID");
        }
      }
    }
    /// <summary>
    /// Backs Downloading, which follows the same notify-on-change rule under the property name
    /// "Downloading".
    /// </summary>
    private bool downloading;

    public bool Downloading
    {
      get
      {
        return downloading;
      }
      set
      {
        if (downloading != value)
        {
          downloading = value;
          FPC("Downloading");
        }
      }
    }

    public EpisodePage(): base()
    {
    }
  }
}
