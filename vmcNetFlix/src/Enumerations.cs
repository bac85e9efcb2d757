/*
 * Named choices for movie categories, filters, gallery sorting and sizing, parental control,
 * themes, viewing types, extender timeouts and stream bitrates.
 */
using System.Xml.Serialization;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  public enum NetFlixMovieTypes { WatchNow, WatchNew, YourQueue, BrowseNew, BrowseDVDs, WatchLater };
  /// <summary>
  /// Filter values are explicit negatives counting down from -1. InQueueWatchNow is -1 here but -4
  /// in YourQueueMovieFilters, so the two cannot be swapped by number.
  /// </summary>
  public enum WatchNowMovieFilters { InQueueWatchNow = -1, Top50 = -2, StarzPlay = -3 };
  public enum BrowseDVDsMovieFilters { Top100 = -1 };
  public enum BrowseNewMovieFilters { Period = -1, Popular = -2, MostPopular = -3 };
  public enum WatchNewMovieFilters { NewNonTV = -1, NewTV = -2 };
  public enum YourQueueMovieFilters { Recommended=-1, YourFavorites=-2, InQueue=-3, InQueueWatchNow=-4, AtHome=-5, RecentlyShipped=-6,RecentlyRecieved=-7 };
  public enum GalleryItemSort { None, Title, Year, Stars, MPAA };
  public enum GalleryItemSize { Small, Medium, Large };
  public enum GallerySortOrder { Ascending, Descending };
  public enum ParentalControlEnum { Prompt, Filter };
  public enum YesNoEnum { Yes, No };
  public enum BackgroundThemesEnum { None, SpotLight };
  public enum ViewingTypes { Unknown, Watch, Browse };
  public enum ExtenderTimeout { Timeout30s, Timeout1m, Timeout2m, Timeout5m };
  /// <summary>
  /// Members take the default values 0 to 3, so the number in each name is not its integer value.
  /// </summary>
  public enum StreamBitrates { Bitrate700, Bitrate1400, Bitrate2240, Bitrate3080 };
}
