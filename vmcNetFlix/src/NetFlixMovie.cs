/*
 * Drives one menu category of a Media Center movie browser. The constructor picks the category's
 * labels, custom filters and view type. CreateGalleryPage builds a gallery whose filter bar mixes
 * those custom entries with checked genre tree nodes, and choosing a filter fetches titles on a
 * worker thread. Each fetched movie comes back through FilterCallback, which queues
 * FilterCompleteInvoke and waits until that tile is on the page; the static gGallerySync flags and
 * lock make a new fetch cancel and wait out the previous one. Invoking a tile opens a details
 * page, or an episode page for titles with several playlists, whose commands are rebuilt from
 * queue, favorites, download and file state after most actions.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.ServiceModel;

using System.Runtime.InteropServices;

using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter;

using System.Web;

using Common.Torteno.Utilities.NetFlixAPI;
using Common.Torteno.Utilities;

namespace vmcNetFlix
{
    /// <summary>
    /// Each instance serves one category, fixed by the NetFlixMovieTypes value given at
    /// construction. Every gallery, details and episode page it creates reads MovieType and
    /// ViewType to decide which fetches and commands apply, and each deferred action handler turns
    /// Application.Current.IsBusy off when it is done, unless playback has started.
    /// </summary>
    public class NetFlixMovie : ApplicationExperience
    {
        private string SubTitle;
        /// <summary>
        /// The metadata strings are composite formats filled with genre, cast text, length, MPAA
        /// rating, year and star rating as arguments {0} to {5}, in that order. DetailsMetadata is
        /// used for a positive length and DetailsMetadata1 for zero or less.
        /// </summary>
        private string DetailsMetadata;
        private string DetailsMetadata1;
        /// <summary>
        /// DownloadDialogText and CancelDialogText are formats that take the title as their only
        /// argument. The two captions are shown as they stand when a download or cancel goes
        /// through.
        /// </summary>
        private string DownloadDialogText;
        private string DownloadDialogCaption;
        private string CancelDialogText;
        private string CancelDialogCaption;

        /// <summary>
        /// Copied into the Type of every SearchResult this category builds. The constructor
        /// replaces the empty start value for each valid category before any result can be made.
        /// </summary>
        private string SearchType = string.Empty;
        /// <summary>
        /// SearchMetadata1 always fills a result's Metadata1. For Metadata2, SearchMetadata2 is
        /// used when the length is positive and SearchMetadata3 when it is zero or less.
        /// </summary>
        private string SearchMetadata1;
        private string SearchMetadata2;
        private string SearchMetadata3;

        /// <summary>
        /// Command labels for details and episode pages. Several of them also serve as message box
        /// captions for the confirmation of the matching action, so changing a label also changes
        /// that dialog's caption.
        /// </summary>
        private string DetailsPreview;
        private string DetailsAddToQueue;
        private string DetailsAddToInstantQueue;
        private string DetailsRemoveFromQueue;
        private string DetailsRemoveFromInstantQueue;
        private string DetailsMoveToTop;
        private string DetailsPlayDownload;
        private string DetailsPlayStream;
        private string DetailsPlayEpisodes;
        private string DetailsDownload;
        private string DetailsDownloadEpisodes;
        private string DetailsCancelDownload;
        private string DetailsDeleteDownload;

        /// <summary>
        /// Values are stored as ints in the Type of details commands and episode tiles, and they
        /// are cast back when invoked. CreateDetailsCommand callers and both dispatch switches must
        /// therefore use the same members.
        /// </summary>
        private enum NetFlixMovieDetailsActionType
        {
            Preview = 0,
            AddToQueue,
            AddToInstantQueue,
            RemoveFromQueue,
            RemoveFromInstantQueue,
            MoveToTop,
            PlayDownload,
            PlayStream,
            Download,
            CancelDownload,
            DeleteDownload,
            PlayEpisodes,
            DownloadEpisodes,
            AddToFavorites,
            RemoveFromFavorites,
        }

        /// <summary>
        /// Set once at construction. The gallery builders, AllowSearch, Search and the code that
        /// prunes gallery tiles after a removal all branch on it.
        /// </summary>
        private NetFlixMovieTypes MovieType;
        /// <summary>
        /// Watch categories always offer play commands, and Browse ones only when the title has
        /// playlists. YourQueue leaves this Unknown, so its details pages get Preview instead of
        /// the play, download and instant-queue commands.
        /// </summary>
        private ViewingTypes ViewType;
        /// <summary>
        /// Category filters listed ahead of the genre tree entries. The content methods send IDs
        /// below zero to the category branch and all others to the genre branch, so these entries
        /// are expected to carry negative IDs.
        /// </summary>
        private List<Genre> CustomGenreList;

        // Context to allow the callback to pass back information to the main thread
        public static ContextSync gGallerySync = new ContextSync();
        
        [DllImport("shell32.dll")]
        private static extern long ShellExecute(
            int hWnd,
            string lpOperation,
            string lpFile,
            string lpParameters,
            string lpDirectory,
            long nShowCmd);

        /// <summary>
        /// A parameterless instance is a WatchNew category.
        /// </summary>
        public NetFlixMovie()
            :this(NetFlixMovieTypes.WatchNew)
        {
        }

        public NetFlixMovie(NetFlixMovieTypes movieType)
        {
            // Each public entry saves IsBusy, forces it on and restores the saved value in
            // finally. This way a nested call does not clear a busy state that an outer caller
            // set.
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                MovieType = movieType;
                CustomGenreList = new List<Genre>();

                // Resource lookups happen once here. Every other method reads these fields, so a
                // label changed at run time reaches only instances created afterwards.
                DetailsPreview = Resources.DetailActionType_Preview;
                DetailsAddToQueue = Resources.DetailActionType_AddToQueue;
                DetailsAddToInstantQueue = Resources.DetailActionType_AddToInstantQueue;
                DetailsRemoveFromQueue = Resources.DetailActionType_RemoveFromQueue;
                DetailsRemoveFromInstantQueue = Resources.DetailActionType_RemoveFromInstantQueue;
                DetailsMoveToTop = Resources.DetailActionType_MoveToTop;
                DetailsPlayDownload = Resources.DetailActionType_PlayDownload;
                DetailsPlayStream = Resources.DetailActionType_Play;
                DetailsPlayEpisodes = Resources.DetailActionType_PlayEpisodes;
                DetailsDownload = Resources.DetailActionType_Download;
                DetailsDownloadEpisodes = Resources.DetailActionType_DownloadEpisodes;
                DetailsCancelDownload = Resources.DetailActionType_CancelDownload;
                DetailsDeleteDownload = Resources.DetailActionType_DeleteDownload;
                DetailsMetadata = Resources.DetailActionType_Metadata;
                DetailsMetadata1 = Resources.DetailActionType_Metadata4;
                SearchMetadata1 = Resources.DetailActionType_Metadata1;
                SearchMetadata2 = Resources.DetailActionType_Metadata2;
                SearchMetadata3 = Resources.DetailActionType_Metadata3;
                DownloadDialogText = Resources.DetailActionType_DownloadDialog_Text;
                DownloadDialogCaption = Resources.DetailActionType_DownloadDialog_Caption;
                CancelDialogText = Resources.DetailActionType_CancelDialog_Text;
                CancelDialogCaption = Resources.DetailActionType_CancelDialog_Caption;

                // The value stays Unknown for YourQueue, which sets no view type below.
                ViewType = ViewingTypes.Unknown;

                // Each case sets the category's caption, subtitle, search type and view type. It
                // also lists the category's own filters in the order they will head the filter
                // bar.
                switch (MovieType)
                {
                    case NetFlixMovieTypes.WatchNew:
                        Description = Resources.WatchNew;
                        SubTitle = Resources.WatchNew_Category_SubTitle;
                        SearchType = Resources.WatchNew_Search_Type;
                        ViewType = ViewingTypes.Watch;

                        CustomGenreList.Add(new Genre((int)WatchNewMovieFilters.NewNonTV, Resources.WatchNew_Filter_NewNonTV));
                        CustomGenreList.Add(new Genre((int)WatchNewMovieFilters.NewTV, Resources.WatchNew_Filter_NewTV));
                        break;

                    case NetFlixMovieTypes.WatchNow:
                        Description = Resources.WatchNow;
                        SubTitle = Resources.WatchNow_Category_SubTitle;
                        SearchType = Resources.WatchNow_Search_Type;
                        ViewType = ViewingTypes.Watch;

                        CustomGenreList.Add(new Genre((int)WatchNowMovieFilters.InQueueWatchNow, Resources.WatchNow_Filter_Instant_Queue));
                        CustomGenreList.Add(new Genre((int)WatchNowMovieFilters.Top50, Resources.WatchNow_Filter_Top50));
                        CustomGenreList.Add(new Genre((int)WatchNowMovieFilters.StarzPlay, Resources.WatchNow_Filter_Starz));
                        break;

                    case NetFlixMovieTypes.WatchLater:
                        Description = Resources.WatchLater;
                        SubTitle = Resources.WatchLater_Category_SubTitle;
                        SearchType = Resources.WatchLater_Search_Type;
                        ViewType = ViewingTypes.Watch;

                        // The only WatchLater entry uses -1. FilterWatchLaterContent treats any
                        // negative ID as all downloaded titles.
                        CustomGenreList.Add(new Genre(-1, Resources.WatchLater_Filter_All));
                        break;

                    case NetFlixMovieTypes.BrowseNew:
                        Description = Resources.BrowseNew;
                        SubTitle = Resources.BrowseNew_Category_SubTitle;
                        SearchType = Resources.BrowseNew_Search_Type;
                        ViewType = ViewingTypes.Browse;

                        CustomGenreList.Add(new Genre((int)BrowseNewMovieFilters.Popular, Resources.BrowseNew_Filter_Popular));
                        CustomGenreList.Add(new Genre((int)BrowseNewMovieFilters.Period, Resources.BrowseNew_Filter_Period));
                        CustomGenreList.Add(new Genre((int)BrowseNewMovieFilters.MostPopular, Resources.BrowseNew_Filter_MostPopular));
                        break;

                    case NetFlixMovieTypes.BrowseDVDs:
                        Description = Resources.BrowseDVDs;
                        SubTitle = Resources.BrowseDVDs_Category_SubTitle;
                        SearchType = Resources.BrowseDVDs_Search_Type;
                        ViewType = ViewingTypes.Browse;

                        CustomGenreList.Add(new Genre((int)BrowseDVDsMovieFilters.Top100, Resources.BrowseDVDs_Filter_Top100));
                        break;

                    case NetFlixMovieTypes.YourQueue:
                        Description = Resources.YourQueue;
                        SubTitle = Resources.YourQueue_Category_SubTitle;
                        SearchType = Resources.YourQueue_Search_Type;

                        // CreateGalleryYourQueueFilters adds no genre tree entries, so these six
                        // entries make up the whole YourQueue filter bar.
                        CustomGenreList.Add(new Genre((int)YourQueueMovieFilters.InQueue, Resources.YourQueue_Filter_DVDs_In_Queue));
                        CustomGenreList.Add(new Genre((int)YourQueueMovieFilters.YourFavorites, Resources.FavoriteListings_Title));
                        CustomGenreList.Add(new Genre((int)YourQueueMovieFilters.Recommended, Resources.Recommendations));
                        CustomGenreList.Add(new Genre((int)YourQueueMovieFilters.AtHome, Resources.YourQueue_Filter_At_Home));
                        CustomGenreList.Add(new Genre((int)YourQueueMovieFilters.RecentlyShipped, Resources.YourQueue_Filter_Shipped));
                        CustomGenreList.Add(new Genre((int)YourQueueMovieFilters.RecentlyRecieved, Resources.YourQueue_Filter_Recieved));
                        break;

                    default:
                        // An unknown type throws before any download is registered, and the
                        // finally still restores IsBusy.
                        throw new InvalidOperationException("The vmcNetFlix application movie type is invalid.");
                }

                // Registers downloads already running in the download proxy, so their pages can
                // show Cancel. Any failure in the loop resets the proxy and leaves the remaining
                // IDs unregistered.
                try
                {
                    List<int> activeList = Application.Current.DownloadProxy.ActiveDownloadList();
                    foreach (int activeID in activeList)
                    {
                        // When the lookup returns null, the result gets Id 0, which differs from
                        // the active ID and goes through the renaming below with an empty title.
                        Movie movieData = Application.Current.NetFlixSession.GetMovie(activeID);
                        SearchResult searchResult = CreateSearchResult(movieData);
                        // CreateSearchResult takes its Id from the movie that GetMovie returned, or 0
                        // when none came back.
                        // When that differs from the active download ID, the download is taken to
                        // be one episode of the title. It is then renamed "Title, Episode" from
                        // the matching playlist entry so it can be told apart.
                        if (searchResult.Id != activeID)
                        {
                            // A null playlist array is replaced by an empty one. The result then
                            // keeps its looked-up Id and title when no playlist matches.
                            MoviePlaylist[] playLists = Application.Current.NetFlixSession.GetMoviePlayLists(activeID) ?? new MoviePlaylist[0];
                            foreach (MoviePlaylist playList in playLists)
                            {
                                // Example: active ID 70012 looks up title 70010 named "Show",
                                // whose playlist 70012 is "Episode 2". The result becomes Id 70012
                                // with the title "Show, Episode 2".
                                if (activeID == playList.ID)
                                {
                                    searchResult.Id = activeID;
                                    searchResult.Title = searchResult.Title + ", " + playList.Title;
                                    break;
                                }
                            }
                        }

                        AddToActiveDownloads(searchResult);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the loop lands here. The proxy is reset rather than the error
                    // being shown.
                    Application.Current.ResetDownloadProxy();
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        /// <summary>
        /// Empties the category page's filter options and content so they can be filled again. A
        /// null page is left alone, and busy is restored afterwards.
        /// </summary>
        public override void UpdateMenuCategory(MenuCategory category)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                GalleryPage page = category.Page;
                if (page != null)
                {
                    if (page.Filters != null && page.Filters.Options.Count > 0)
                    {
                        page.Filters.Options.Clear();
                    }

                    if (page.Content != null && page.Content.Count > 0)
                    {
                        page.Content.Clear();
                    }
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        /// <summary>
        /// Lists the downloaded titles by scanning the videos folder for .wmv files named by
        /// numeric movie ID. Files whose names do not parse or whose titles cannot be looked up are
        /// skipped. Any other exception ends the scan and returns what was collected so far.
        /// </summary>
        private Dictionary<long, Movie> GetDelayViewing(string genre, NetFlixSession.MovieProcessCallback callback, object context)
        {
            Dictionary<long, Movie> movieDataList = new Dictionary<long, Movie>();

            try
            {
                // Only the top level of the videos folder is scanned, and only names ending in
                // .wmv are matched. A title therefore appears here once a file named by its ID
                // exists there.
                string[] videos = Directory.GetFiles(Application.Current.VideosDirectory, "*.wmv");
                foreach (string videoFile in videos)
                {
                    string movieName = Path.GetFileNameWithoutExtension(videoFile);
                    long parentMovieId;

                    // Names that are not whole numbers are skipped. For example, 70012.wmv parses
                    // to 70012, while movie.wmv is ignored.
                    if (long.TryParse(movieName, out parentMovieId))
                    {
                        Movie movieData = Application.Current.NetFlixSession.GetMovie(parentMovieId);
                        // An episode (ParentID set and different from its own ID) is replaced by
                        // its parent title. Files 70011.wmv and 70012.wmv for episodes of 70010
                        // then yield a single entry keyed 70010.
                        if (movieData != null && movieData.ParentID != 0 && movieData.ID != movieData.ParentID)
                        {
                            movieData = Application.Current.NetFlixSession.GetMovie(movieData.ParentID);
                        }

                        // A title that cannot be looked up is skipped, and the scan goes on.
                        if (movieData == null) continue;

                        // The genre match is an exact string comparison with the movie's Genre. A
                        // null genre keeps every title.
                        if (genre != null && movieData.Genre != genre) continue;

                        // Repeat parents are dropped before the callback, so the gallery receives
                        // each title once.
                        if (!movieDataList.ContainsKey(movieData.ID))
                        {
                            // A false return from the callback, which FilterCallback gives after a
                            // cancel, ends the scan early. The titles collected so far are
                            // returned.
                            if (callback != null && !callback(context, movieData))
                                return movieDataList;

                            movieDataList.Add(movieData.ID, movieData);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
            }

            return movieDataList;
        }

        /// <summary>
        /// Collects every favorite with no callback.
        /// </summary>
        private Dictionary<long, Movie> GetFavorites()
        {
            return GetFavorites(null, null);
        }

        /// <summary>
        /// Looks up each favorite ID through the session and feeds it to the callback before
        /// storing it. The returned dictionary is keyed by the favorites key, not by the looked-up
        /// movie's ID.
        /// </summary>
        private Dictionary<long, Movie> GetFavorites(NetFlixSession.MovieProcessCallback callback, object context)
        {
            Dictionary<long, Movie> movieDataList = new Dictionary<long, Movie>();
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                if (Application.Current.FavoritesList != null && 
                    Application.Current.FavoritesList.Count > 0)
                {
                    foreach (long key in Application.Current.FavoritesList.Keys)
                    {
                        // A null lookup result is still passed on and stored. FilterCompleteInvoke
                        // skips null movies, so no tile is added for it.
                        Movie movieData = Application.Current.NetFlixSession.GetMovie(key);

                        // Stopping on a false return leaves the caller with the favorites handled
                        // up to that point.
                        if (callback != null && !callback(context, movieData))
                            return movieDataList;

                        movieDataList.Add(key, movieData);
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return movieDataList;
        }

        /// <summary>
        /// A category's content page is always a gallery built by CreateGalleryPage.
        /// </summary>
        public override ContentPage CreateContentPage()
        {
            return CreateGalleryPage();
        }

        /// <summary>
        /// Builds the sort query fragment that is appended to paged list URLs. For example, Year
        /// with Descending gives "&amp;so=1&amp;st=yr". Any sort other than the four listed gives
        /// an empty string with no order tag.
        /// </summary>
        private string GetSortOrderTags(GalleryPage page)
        {
            string sortOrder = "";
            bool addSortTags = false;

            switch (page.ItemSort)
            {
                case GalleryItemSort.Title:
                    sortOrder = "&st=tt";
                    addSortTags = true;
                    break;

                case GalleryItemSort.Year:
                    sortOrder = "&st=yr";
                    addSortTags = true;
                    break;

                case GalleryItemSort.Stars:
                    sortOrder = "&st=rt";
                    addSortTags = true;
                    break;

                case GalleryItemSort.MPAA:
                    sortOrder = "&st=mp";
                    addSortTags = true;
                    break;
            }

            if (addSortTags == true)
            {
                // The order tag is put in front only when a sort field was chosen. An order value
                // other than Ascending and Descending leaves just the field tag.
                switch (page.ItemSortOrder)
                {
                    case GallerySortOrder.Ascending:
                        sortOrder = "&so=0" + sortOrder;
                        break;

                    case GallerySortOrder.Descending:
                        sortOrder = "&so=1" + sortOrder;
                        break;
                }
            }

            return sortOrder;
        }

        /// <summary>
        /// Setting bCancelled before taking the lock makes a running fetch's FilterCallback return
        /// false, so a fetch that honors that result can end and release the lock. Once the lock is
        /// held, the flags are reset for the next fetch. The method always returns true.
        /// </summary>
        public bool GalleryCancel()
        {
            gGallerySync.bCancelled = true;

            lock (gGallerySync)
            {
                gGallerySync.bBusy = true;
                gGallerySync.bInit = false;
                gGallerySync.bCancelled = false;
                gGallerySync.bProcessing = false;
            }

            return true;
        }

        public GalleryPage CreateGalleryPage()
        {
            GalleryPage page = new GalleryPage();
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                page.Description = Description;
                // The saved size, sort and order choices are cast straight to the gallery enums.
                // Each setting's option order must therefore match its enum's order.
                page.ItemSize = (GalleryItemSize)Application.Current.GallerySize.ChosenIndex;
                page.ItemSort = (GalleryItemSort)Application.Current.GallerySort.ChosenIndex;
                page.ItemSortOrder = (GallerySortOrder)Application.Current.GalleryOrder.ChosenIndex;

                // Tiles are filled lazily: for slow data the virtual list calls
                // CompleteGalleryItem(list, index), which looks the movie up again by the tile's
                // ID.
                VirtualList list = new VirtualList(page, null);
                list.EnableSlowDataRequests = true;
                list.RequestSlowDataHandler = this.CompleteGalleryItem;
                page.Content = list;
                
                // Each category gets its own filter builder. Every builder except YourQueue's adds
                // the checked genre tree entries after the category's own entries.
                switch (MovieType)
                {
                    case NetFlixMovieTypes.WatchNew:
                        CreateGalleryWatchNewFilters(page);
                        break;

                    case NetFlixMovieTypes.WatchNow:
                        CreateGalleryWatchNowFilters(page);
                        break;

                    case NetFlixMovieTypes.WatchLater:
                        CreateGalleryWatchLaterFilters(page);
                        break;

                    case NetFlixMovieTypes.BrowseNew:
                        CreateGalleryBrowseNewFilters(page);
                        break;

                    case NetFlixMovieTypes.BrowseDVDs:
                        CreateGalleryBrowseDVDFilters(page);
                        break;

                    case NetFlixMovieTypes.YourQueue:
                        CreateGalleryYourQueueFilters(page);
                        break;

                    default:
                        throw new InvalidOperationException("The vmcNetFlix application movie type is invalid.");
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
            
            return page;
        }

        /// <summary>
        /// Runs through DeferredInvoke once for each callback from a fetch. The first call after a
        /// reset (bInit false) empties the page. That is why each fetch starts with
        /// FilterCallback(page, null): that call clears old tiles without adding a new one.
        /// </summary>
        private void FilterCompleteInvoke(object context)
        {
            CompleteArgs args = (CompleteArgs)context;

            if (!gGallerySync.bInit)
            {
                if (args.page != null && args.page.Content != null && args.page.Content.Count > 0)
                {
                    args.page.Content.Clear();
                }
                gGallerySync.bInit = true;
            }

            // Nothing is added after a cancel, for a null movie or without a page. bProcessing is
            // still cleared below, so the waiting FilterCallback returns.
            if (!gGallerySync.bCancelled && args.movie != null && args.page != null)
            {
                // Only when ParentalControl is set to Filter is each movie checked against the
                // allowed ratings and genres. With any other index every movie is added.
                if (Application.Current.ParentalControl.ChosenIndex != (int)ParentalControlEnum.Filter ||
                    Application.Current.IsMovieAllowed(args.movie.MpaaRating, args.movie.Genre)) 
                {
                    // The movie is already in hand, so the tile is completed now instead of
                    // waiting for the virtual list's slow-data request.
                    args.page.AddContent(CreateGalleryItem(args.movie, true));
                }
            }

            // Clearing bProcessing releases the worker spinning in FilterCallback. This runs on
            // every path, including after a cancel.
            gGallerySync.bProcessing = false;
        }

        /// <summary>
        /// Serves as the NetFlixSession.MovieProcessCallback for every fetch, with the page as the
        /// context object. It hands one movie to the application side and blocks until
        /// FilterCompleteInvoke has handled it, so tiles arrive one at a time in fetch order.
        /// </summary>
        public bool FilterCallback(object context, Movie movieData)
        {
            if (!gGallerySync.bCancelled)
            {
                GalleryPage page = (GalleryPage)context;
                // The flag is set before the deferred call, so the wait below cannot pass before
                // FilterCompleteInvoke has run.
                gGallerySync.bProcessing = true;

                Application.DeferredInvoke(FilterCompleteInvoke,
                    new CompleteArgs(page, movieData), System.TimeSpan.FromTicks(1)); 

                // Spins until the deferred call clears the flag. Fifty ticks are five
                // microseconds, which Thread.Sleep truncates to zero milliseconds, so each pass
                // only yields the rest of the time slice.
                while (gGallerySync.bProcessing == true)
                {
                    System.Threading.Thread.Sleep(System.TimeSpan.FromTicks(50));
                }
            }

            // Returns false after a cancel, so the fetch stops in the same way GetDelayViewing and
            // GetFavorites stop on a false return.
            return !gGallerySync.bCancelled;
        }
        
        /// <summary>
        /// Builds the filter bar from the category's own entries, then every checked genre node at
        /// the root and one level below, in tree order. Deeper nodes are not offered.
        /// </summary>
        private void CreateGalleryBrowseDVDFilters(GalleryPage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;
            try
            {
                ArrayListDataSet filters = new ArrayListDataSet(page);
                foreach (Genre genre in CustomGenreList)
                {
                    ModelItem filter = new DataSetHelpers.Filter(page,
                        genre.Name, genre.ID, genre.ID_Text);
                    filters.Add(filter);
                }

                foreach (GenreTreeNode rootNode in Application.Current.GenreTreeView.ChildNodes)
                {
                    if (rootNode.Checked.Value)
                    {
                        ModelItem filter = new DataSetHelpers.Filter(page, rootNode.Title,
                            rootNode.ID, rootNode.ID_Text);
                        filters.Add(filter);
                    }

                    if (rootNode.HasChildNodes == true) //== LEVEL 01 : GET NESTED NODES FROM ROOT ONE MORE LEVEL ==
                    {
                        foreach (GenreTreeNode node in rootNode.ChildNodes)
                        {
                            if (node.Checked.Value)
                            {
                                ModelItem filter = new DataSetHelpers.Filter(page, node.Title,
                                    node.ID, node.ID_Text);
                                filters.Add(filter);
                            }
                        }
                    }
                }

                // The default choice is selected up front. Changing the choice later runs
                // FilterBrowseDVDInvoke on a worker thread through the handler below.
                Choice filterChoice = new Choice(page, null, filters);
                filterChoice.Chosen = filterChoice.Default;
                page.ActiveFilterChanged += delegate(object sender, EventArgs e)
                {
                    // IsBusy turns on here when the choice changes. The content method turns it
                    // off only once it holds gGallerySync, so the busy state covers the wait for a
                    // previous fetch to stop.
                    Application.Current.IsBusy = true;

                    GalleryPage localPage = (GalleryPage)sender;
                    // The completion delegate does nothing, because the content method itself
                    // resets bBusy and IsBusy.
                    Application.DeferredInvokeOnWorkerThread(FilterBrowseDVDInvoke,
                        delegate(object args) { }, localPage);
                };

                page.Filters = filterChoice;
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        /// <summary>
        /// Reads the filter that is chosen when the worker runs. After two quick changes, both
        /// queued runs may serve the latest choice.
        /// </summary>
        private void FilterBrowseDVDInvoke(object args)
        {
            GalleryPage page = (GalleryPage)args;
            DataSetHelpers.Filter filter = (DataSetHelpers.Filter)page.Filters.Chosen;
            
            FilterBrowseDVDContent(page, filter);
        }

        /// <summary>
        /// Runs in this order: cancel, lock, reset, clear, fetch. The flag is raised outside the
        /// lock to stop a running fetch. Because gGallerySync is static, the lock makes fetches
        /// from all categories wait for each other, and this fetch runs while it is held.
        /// </summary>
        private void FilterBrowseDVDContent(GalleryPage page, DataSetHelpers.Filter filter)
        {
            gGallerySync.bCancelled = true;
            lock (gGallerySync)
            {
                // Busy is dropped as soon as the previous fetch has let go, so tiles can stream in
                // while the user still acts.
                Application.Current.IsBusy = false;

                try
                {
                    gGallerySync.bBusy = true;
                    gGallerySync.bInit = false;
                    gGallerySync.bCancelled = false;
                    gGallerySync.bProcessing = false;

                    if (!gGallerySync.bCancelled)
                    {
                        NetFlixSession session = Application.Current.NetFlixSession;
                        NetFlixSession.MovieProcessCallback callback = this.FilterCallback;

                        // Clears the page through FilterCompleteInvoke before any new tile
                        // arrives.
                        FilterCallback(page, null);
                        // Negative IDs are this category's own entries. Top100 gets its own call,
                        // and any other negative ID gets new releases.
                        if (filter.FilterId < 0)
                        {
                            page.ManualSort = true;
                            switch (filter.FilterId)
                            {
                                case (int)BrowseDVDsMovieFilters.Top100:
                                    session.GetTop100(callback, page);
                                    break;
                                default:
                                    session.GetNewReleases(callback, page);
                                    break;
                            }
                        }
                        else
                        {
                            // Builds a paged genre URL from the filter's text and its numeric ID.
                            // The {0} placeholder is left for FindMoviesUsingURL to fill, and the
                            // sort fragment from GetSortOrderTags is passed separately. ManualSort
                            // is not set on this path, unlike the custom lists.
                            string genre_id = filter.FilterId.ToString();
                            string url_name = "http://www.netflix.com/Genre/" + filter.FilterIdText + "/" + genre_id + "?pn={0}&vt=tl";

                            session.FindMoviesUsingURL(url_name, GetSortOrderTags(page), true, callback, page);
                        }
                    }
                }
                finally
                {
                    // bBusy drops on every path, including when the fetch throws; such an
                    // exception still propagates out of the worker.
                    gGallerySync.bBusy = false;
                }
            }
        }

        /// <summary>
        /// Uses the same filter layout as the DVD builder: the category's entries, then checked
        /// genre nodes from two tree levels. Only the handler's target, FilterBrowseNewInvoke,
        /// differs.
        /// </summary>
        private void CreateGalleryBrowseNewFilters(GalleryPage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;
            try
            {
                ArrayListDataSet filters = new ArrayListDataSet(page);
                foreach (Genre genre in CustomGenreList)
                {
                    ModelItem filter = new DataSetHelpers.Filter(page,
                        genre.Name, genre.ID, genre.ID_Text);
                    filters.Add(filter);
                }

                foreach (GenreTreeNode rootNode in Application.Current.GenreTreeView.ChildNodes)
                {
                    if (rootNode.Checked.Value)
                    {
                        ModelItem filter = new DataSetHelpers.Filter(page, rootNode.Title,
                            rootNode.ID, rootNode.ID_Text);
                        filters.Add(filter);
                    }

                    if (rootNode.HasChildNodes == true) //== LEVEL 01 : GET NESTED NODES FROM ROOT ONE MORE LEVEL ==
                    {
                        foreach (GenreTreeNode node in rootNode.ChildNodes)
                        {
                            if (node.Checked.Value)
                            {
                                ModelItem filter = new DataSetHelpers.Filter(page, node.Title,
                                    node.ID, node.ID_Text);
                                filters.Add(filter);
                            }
                        }
                    }
                }

                Choice filterChoice = new Choice(page, null, filters);
                filterChoice.Chosen = filterChoice.Default;
                page.ActiveFilterChanged += delegate(object sender, EventArgs e)
                {
                    Application.Current.IsBusy = true;

                    GalleryPage localPage = (GalleryPage)sender;
                    Application.DeferredInvokeOnWorkerThread(FilterBrowseNewInvoke,
                        delegate(object args) { }, localPage);
                };

                page.Filters = filterChoice;
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        private void FilterBrowseNewInvoke(object args)
        {
            GalleryPage page = (GalleryPage)args;
            DataSetHelpers.Filter filter = (DataSetHelpers.Filter)page.Filters.Chosen;

            FilterBrowseNewContent(page, filter);
        }

        /// <summary>
        /// Follows the same cancel, lock, reset and clear sequence as FilterBrowseDVDContent; only
        /// the fetch differs.
        /// </summary>
        private void FilterBrowseNewContent(GalleryPage page, DataSetHelpers.Filter filter)
        {
            gGallerySync.bCancelled = true;
            lock (gGallerySync)
            {
                Application.Current.IsBusy = false;

                try
                {
                    gGallerySync.bBusy = true;
                    gGallerySync.bInit = false;
                    gGallerySync.bCancelled = false;
                    gGallerySync.bProcessing = false;

                    if (!gGallerySync.bCancelled)
                    {
                        NetFlixSession session = Application.Current.NetFlixSession;
                        NetFlixSession.MovieProcessCallback callback = this.FilterCallback;

                        FilterCallback(page, null);
                        // Each of the category's entries maps to a fixed list key for
                        // FindNewWatchableMovies. An unknown negative ID falls back to the same
                        // key as Popular.
                        if (filter.FilterId < 0)
                        {
                            page.ManualSort = true;
                            switch (filter.FilterId)
                            {
                                case (int)BrowseNewMovieFilters.Popular:
                                    session.FindNewWatchableMovies("rrForYou", callback, page);
                                    break;

                                case (int)BrowseNewMovieFilters.Period:
                                    session.FindNewWatchableMovies("rrThisWeek", callback, page);
                                    break;

                                case (int)BrowseNewMovieFilters.MostPopular:
                                    session.FindNewWatchableMovies("rrMPTMLY", callback, page);
                                    break;

                                default:
                                    session.FindNewWatchableMovies("rrForYou", callback, page);
                                    break;
                            }
                        }
                        else
                        {
                            // Genre entries become a key made from a prefix and the ID, for
                            // example "rrGenre_8" for ID 8. ManualSort is set for these as well.
                            string genre_id = filter.FilterId.ToString();
                            string url_id = "rrGenre_" + genre_id;

                            page.ManualSort = true;
                            session.FindNewWatchableMovies(url_id, callback, page);
                        }
                    }
                }
                finally
                {
                    gGallerySync.bBusy = false;
                }
            }
        }

        /// <summary>
        /// Uses the same layout as the other genre-based builders, wired to FilterWatchNowInvoke.
        /// </summary>
        private void CreateGalleryWatchNowFilters(GalleryPage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;
            try
            {
                ArrayListDataSet filters = new ArrayListDataSet(page);
                foreach (Genre genre in CustomGenreList)
                {
                    ModelItem filter = new DataSetHelpers.Filter(page, 
                        genre.Name, genre.ID, genre.ID_Text);
                    filters.Add(filter);
                }

                foreach (GenreTreeNode rootNode in Application.Current.GenreTreeView.ChildNodes)
                {
                    if (rootNode.Checked.Value)
                    {
                        ModelItem filter = new DataSetHelpers.Filter(page, rootNode.Title, 
                            rootNode.ID, rootNode.ID_Text);
                        filters.Add(filter);
                    }

                    if (rootNode.HasChildNodes == true) //== LEVEL 01 : GET NESTED NODES FROM ROOT ONE MORE LEVEL ==
                    {
                        foreach (GenreTreeNode node in rootNode.ChildNodes)
                        {
                            if (node.Checked.Value)
                            {
                                ModelItem filter = new DataSetHelpers.Filter(page, node.Title, 
                                    node.ID, node.ID_Text);
                                filters.Add(filter);
                            }
                        }
                    }
                }

                Choice filterChoice = new Choice(page, null, filters);
                filterChoice.Chosen = filterChoice.Default;
                page.ActiveFilterChanged += delegate(object sender, EventArgs e)
                {
                    Application.Current.IsBusy = true;

                    GalleryPage localPage = (GalleryPage)sender;
                    Application.DeferredInvokeOnWorkerThread(FilterWatchNowInvoke, 
                        delegate(object args) { }, localPage);
                };

                page.Filters = filterChoice;
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        private void FilterWatchNowInvoke(object args)
        {
            GalleryPage page = (GalleryPage)args;
            DataSetHelpers.Filter filter = (DataSetHelpers.Filter)page.Filters.Chosen;

            FilterWatchNowContent(page, filter);
        }

        /// <summary>
        /// Same sequence as the other content methods. In addition, an ArgumentException from the
        /// fetch is shown in a message box captioned with the category's search type, so it does
        /// not leave the worker.
        /// </summary>
        private void FilterWatchNowContent(GalleryPage page, DataSetHelpers.Filter filter)
        {
            gGallerySync.bCancelled = true;
            lock (gGallerySync)
            {
                Application.Current.IsBusy = false;

                try
                {
                    gGallerySync.bBusy = true;
                    gGallerySync.bInit = false;
                    gGallerySync.bCancelled = false;
                    gGallerySync.bProcessing = false;

                    if (!gGallerySync.bCancelled)
                    {
                        NetFlixSession session = Application.Current.NetFlixSession;
                        NetFlixSession.MovieProcessCallback callback = this.FilterCallback;

                        FilterCallback(page, null);
                        try
                        {
                            if (filter.FilterId < 0)
                            {
                                page.ManualSort = true;
                                // InQueueWatchNow and unknown negative IDs both read the instant
                                // queue. Top50 reads a fixed list with an empty sort fragment and
                                // false as the third argument. The remaining entry uses a paged
                                // list with the current sort fragment and true, like the genre
                                // path.
                                switch (filter.FilterId)
                                {
                                    case (int)WatchNowMovieFilters.InQueueWatchNow:
                                        page.ManualSort = true;
                                        session.GetInstantQueue(callback, page);
                                        break;

                                    case (int)WatchNowMovieFilters.Top50:
                                        page.ManualSort = true;
                                        session.FindWatchableMoviesUsingURL("http://www.netflix.com/WiTopPicks", "", false, callback, page);
                                        break;

                                    case (int)WatchNowMovieFilters.StarzPlay:
                                        page.ManualSort = true;
                                        string genre_id = filter.FilterId.ToString();
                                        string url_name = "http://www.netflix.com/WiContentPage?vt=tl&pn={0}&csid=1";

                                        session.FindWatchableMoviesUsingURL(url_name, GetSortOrderTags(page), true, callback, page);
                                        break;

                                    default:
                                        session.GetInstantQueue(callback, page);
                                        break;
                                }
                            }
                            else
                            {
                                // Genre entries build a paged URL from the genre ID with a {0}
                                // page placeholder, plus the current sort fragment.
                                string genre_id = filter.FilterId.ToString();
                                string url_name = "http://www.netflix.com/WiGenre?genreId=" + genre_id + "&pn={0}&vt=tl";

                                session.FindWatchableMoviesUsingURL(url_name, GetSortOrderTags(page), true, callback, page);
                            }
                        }
                        catch (ArgumentException ex)
                        {
                            Application.Current.MessageBox(ex.Message, Resources.WatchNow_Search_Type);
                        }
                    }
                }
                finally
                {
                    gGallerySync.bBusy = false;
                }
            }
        }

        /// <summary>
        /// Uses the same layout as the other genre-based builders, wired to FilterWatchNewInvoke.
        /// </summary>
        private void CreateGalleryWatchNewFilters(GalleryPage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;
            try
            {
                ArrayListDataSet filters = new ArrayListDataSet(page);
                foreach (Genre genre in CustomGenreList)
                {
                    ModelItem filter = new DataSetHelpers.Filter(page,
                        genre.Name, genre.ID, genre.ID_Text);
                    filters.Add(filter);
                }

                foreach (GenreTreeNode rootNode in Application.Current.GenreTreeView.ChildNodes)
                {
                    if (rootNode.Checked.Value)
                    {
                        ModelItem filter = new DataSetHelpers.Filter(page, rootNode.Title,
                            rootNode.ID, rootNode.ID_Text);
                        filters.Add(filter);
                    }

                    if (rootNode.HasChildNodes == true) //== LEVEL 01 : GET NESTED NODES FROM ROOT ONE MORE LEVEL ==
                    {
                        foreach (GenreTreeNode node in rootNode.ChildNodes)
                        {
                            if (node.Checked.Value)
                            {
                                ModelItem filter = new DataSetHelpers.Filter(page, node.Title,
                                    node.ID, node.ID_Text);
                                filters.Add(filter);
                            }
                        }
                    }
                }

                Choice filterChoice = new Choice(page, null, filters);
                filterChoice.Chosen = filterChoice.Default;
                page.ActiveFilterChanged += delegate(object sender, EventArgs e)
                {
                    Application.Current.IsBusy = true;

                    GalleryPage localPage = (GalleryPage)sender;
                    Application.DeferredInvokeOnWorkerThread(FilterWatchNewInvoke,
                        delegate(object args) { }, localPage);
                };

                page.Filters = filterChoice;
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        private void FilterWatchNewInvoke(object args)
        {
            GalleryPage page = (GalleryPage)args;
            DataSetHelpers.Filter filter = (DataSetHelpers.Filter)page.Filters.Chosen;

            FilterWatchNewContent(page, filter);
        }

        /// <summary>
        /// Same sequence as FilterWatchNowContent, including the ArgumentException message, which
        /// here uses the WatchNew caption.
        /// </summary>
        private void FilterWatchNewContent(GalleryPage page, DataSetHelpers.Filter filter)
        {
            gGallerySync.bCancelled = true;
            lock (gGallerySync)
            {
                Application.Current.IsBusy = false;

                try
                {
                    gGallerySync.bBusy = true;
                    gGallerySync.bInit = false;
                    gGallerySync.bCancelled = false;
                    gGallerySync.bProcessing = false;

                    if (!gGallerySync.bCancelled)
                    {
                        NetFlixSession session = Application.Current.NetFlixSession;
                        NetFlixSession.MovieProcessCallback callback = this.FilterCallback;

                        FilterCallback(page, null);
                        try
                        {
                            if (filter.FilterId < 0)
                            {
                                page.ManualSort = true;
                                // NewNonTV and unknown negative IDs use the non-TV key, and NewTV
                                // uses the TV key. Genre IDs become a key such as "edNewGenre_8"
                                // for ID 8.
                                switch (filter.FilterId)
                                {
                                    case (int)WatchNewMovieFilters.NewNonTV:
                                        session.FindNewWatchableMovies("edNewNonTv", callback, page);
                                        break;

                                    case (int)WatchNewMovieFilters.NewTV:
                                        session.FindNewWatchableMovies("edNewTv", callback, page);
                                        break;

                                    default:
                                        session.FindNewWatchableMovies("edNewNonTv", callback, page);
                                        break;
                                }
                            }
                            else
                            {
                                string genre_id = filter.FilterId.ToString();
                                string url_id = "edNewGenre_" + genre_id;

                                page.ManualSort = true;
                                session.FindNewWatchableMovies(url_id, callback, page);
                            }
                        }
                        catch (ArgumentException ex)
                        {
                            Application.Current.MessageBox(ex.Message, Resources.WatchNew_Search_Type);
                        }
                    }
                }
                finally
                {
                    gGallerySync.bBusy = false;
                }
            }
        }

        /// <summary>
        /// Only the category's own entries are offered here; no genre tree nodes are added.
        /// </summary>
        private void CreateGalleryYourQueueFilters(GalleryPage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;
            try
            {
                ArrayListDataSet filters = new ArrayListDataSet(page);
                foreach (Genre genre in CustomGenreList)
                {
                    ModelItem filter = new DataSetHelpers.Filter(page,
                        genre.Name, genre.ID, genre.ID_Text);
                    filters.Add(filter);
                }                

                Choice filterChoice = new Choice(page, null, filters);
                filterChoice.Chosen = filterChoice.Default;
                page.ActiveFilterChanged += delegate(object sender, EventArgs e)
                {
                    Application.Current.IsBusy = true;

                    GalleryPage localPage = (GalleryPage)sender;
                    Application.DeferredInvokeOnWorkerThread(FilterYourQueueInvoke,
                        delegate(object args) { }, localPage);
                };

                page.Filters = filterChoice;
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        private void FilterYourQueueInvoke(object args)
        {
            GalleryPage page = (GalleryPage)args;
            DataSetHelpers.Filter filter = (DataSetHelpers.Filter)page.Filters.Chosen;

            FilterYourQueueContent(page, filter);
        }

        private void FilterYourQueueContent(GalleryPage page, DataSetHelpers.Filter filter)
        {
            gGallerySync.bCancelled = true;
            lock (gGallerySync)
            {
                Application.Current.IsBusy = false;

                try
                {
                    gGallerySync.bBusy = true;
                    gGallerySync.bInit = false;
                    gGallerySync.bCancelled = false;
                    gGallerySync.bProcessing = false;

                    if (!gGallerySync.bCancelled)
                    {
                        NetFlixSession session = Application.Current.NetFlixSession;
                        NetFlixSession.MovieProcessCallback callback = this.FilterCallback;

                        FilterCallback(page, null);
                        if (filter.FilterId < 0)
                        {
                            page.ManualSort = true;
                            // Each queue filter maps to one session list. YourFavorites is served
                            // locally through GetFavorites; its return value is not needed,
                            // because every title reaches the page through the callback. Unknown
                            // negative IDs, and every non-negative ID below, fall back to the DVD
                            // queue.
                            switch (filter.FilterId)
                            {
                                case (int)YourQueueMovieFilters.Recommended:
                                    session.GetRecommendations(callback, page);
                                    break;
                                case (int)YourQueueMovieFilters.YourFavorites:
                                    GetFavorites(callback, page);
                                    break;
                                case (int)YourQueueMovieFilters.InQueue:
                                    session.GetQueue(callback, page);
                                    break;
                                case (int)YourQueueMovieFilters.InQueueWatchNow:
                                    session.GetInstantQueue(callback, page);
                                    break;
                                case (int)YourQueueMovieFilters.AtHome:
                                    session.GetMoviesAtHome(callback, page);
                                    break;
                                case (int)YourQueueMovieFilters.RecentlyShipped:
                                    session.GetRecentlyShippedMovies(callback, page);
                                    break;
                                case (int)YourQueueMovieFilters.RecentlyRecieved:
                                    session.GetRecentlyReceivedMovies(callback, page);
                                    break;
                                default:
                                    session.GetQueue(callback, page);
                                    break;
                            }
                        }
                        else
                        {
                            page.ManualSort = true;
                            session.GetQueue(callback, page);
                        }
                    }
                }
                finally
                {
                    gGallerySync.bBusy = false;
                }
            }
        }

        /// <summary>
        /// Builds the -1 "all" entry plus the checked genre nodes. Unlike the other builders, this
        /// handler also empties the page at once, before the worker starts.
        /// </summary>
        private void CreateGalleryWatchLaterFilters(GalleryPage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;
            try
            {
                ArrayListDataSet filters = new ArrayListDataSet(page);
                foreach (Genre genre in CustomGenreList)
                {
                    ModelItem filter = new DataSetHelpers.Filter(page,
                        genre.Name, genre.ID, genre.ID_Text);
                    filters.Add(filter);
                }

                foreach (GenreTreeNode rootNode in Application.Current.GenreTreeView.ChildNodes)
                {
                    if (rootNode.Checked.Value)
                    {
                        ModelItem filter = new DataSetHelpers.Filter(page, rootNode.Title,
                            rootNode.ID, rootNode.ID_Text);
                        filters.Add(filter);
                    }

                    if (rootNode.HasChildNodes == true) //== LEVEL 01 : GET NESTED NODES FROM ROOT ONE MORE LEVEL ==
                    {
                        foreach (GenreTreeNode node in rootNode.ChildNodes)
                        {
                            if (node.Checked.Value)
                            {
                                ModelItem filter = new DataSetHelpers.Filter(page, node.Title,
                                    node.ID, node.ID_Text);
                                filters.Add(filter);
                            }
                        }
                    }
                }

                Choice filterChoice = new Choice(page, null, filters);
                filterChoice.Chosen = filterChoice.Default;
                page.ActiveFilterChanged += delegate(object sender, EventArgs e)
                {
                    Application.Current.IsBusy = true;

                    GalleryPage localPage = (GalleryPage)sender;
                    if (localPage != null && localPage.Content.Count > 0)
                    {
                        // This clear happens on the event's side, ahead of the clear that the
                        // worker performs through FilterCallback.
                        localPage.Content.Clear();
                    }
                    Application.DeferredInvokeOnWorkerThread(FilterWatchLaterInvoke,
                        delegate(object args) { }, localPage);
                };

                page.Filters = filterChoice;
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        private void FilterWatchLaterInvoke(object args)
        {
            GalleryPage page = (GalleryPage)args;
            DataSetHelpers.Filter filter = (DataSetHelpers.Filter)page.Filters.Chosen;

            FilterWatchLaterContent(page, filter);
        }

        private void FilterWatchLaterContent(GalleryPage page, DataSetHelpers.Filter filter)
        {
            gGallerySync.bCancelled = true;
            lock (gGallerySync)
            {
                Application.Current.IsBusy = false;

                try
                {
                    gGallerySync.bBusy = true;
                    gGallerySync.bInit = false;
                    gGallerySync.bCancelled = false;
                    gGallerySync.bProcessing = false;

                    if (!gGallerySync.bCancelled)
                    {
                        NetFlixSession session = Application.Current.NetFlixSession;
                        NetFlixSession.MovieProcessCallback callback = this.FilterCallback;

                        FilterCallback(page, null);
                        // Titles come from files on disk, not from the service. The -1 entry lists
                        // every downloaded title, and a genre entry lists only titles whose Genre
                        // equals the node title returned by GetGenreName.
                        if (filter.FilterId < 0)
                        {
                            page.ManualSort = true;
                            GetDelayViewing(null, callback, page);
                        }
                        else
                        {
                            page.ManualSort = true;
                            // If the ID is not found in the tree, GetGenreName returns null and
                            // the whole folder is listed.
                            GetDelayViewing(GetGenreName(filter.FilterId), callback, page);
                        }
                    }
                }
                finally
                {
                    gGallerySync.bBusy = false;
                }
            }
        }

        /// <summary>
        /// Makes a bare tile that the virtual list completes later.
        /// </summary>
        private DataSetHelpers.GalleryItem CreateGalleryItem(Movie movieData)
        {
            return this.CreateGalleryItem(movieData, false);
        }

        /// <summary>
        /// Only the ID is set unless completeNow is true. The rest comes from CompleteGalleryItem,
        /// either now or when the virtual list asks for slow data.
        /// </summary>
        private DataSetHelpers.GalleryItem CreateGalleryItem(Movie movieData, bool completeNow)
        {
            DataSetHelpers.GalleryItem item = new DataSetHelpers.GalleryItem();
            item.ItemId = movieData.ID;
            item.Image = null; // Load it on a way the image only loads when it is needed.

            if (completeNow)
            {
                CompleteGalleryItem(item, movieData);
            }

            // Invoking a tile opens the details page for its ItemId after a one-tick delay. Busy
            // stays on until CreateGalleryItemInvoke has navigated.
            item.Invoked += delegate(object sender, EventArgs args)
            {
                Application.Current.IsBusy = true;
                Application.DeferredInvoke(CreateGalleryItemInvoke, sender,
                    System.TimeSpan.FromTicks(1));
            };

            return item;
        }

        private void CreateGalleryItemInvoke(object args)
        {
            DataSetHelpers.GalleryItem item = (DataSetHelpers.GalleryItem)args;
            DetailsPage page = CreateDetailsPage(item.ItemId);

            Application.Current.GoToDetails(page);
            Application.Current.IsBusy = false;
        }

        /// <summary>
        /// Slow-data handler for the virtual list. The movie is fetched again by ID, so tiles hold
        /// only their IDs until the list needs them.
        /// </summary>
        private void CompleteGalleryItem(VirtualList list, int index)
        {
            DataSetHelpers.GalleryItem item = (DataSetHelpers.GalleryItem)list[index];
            Movie movieData = Application.Current.NetFlixSession.GetMovie(item.ItemId);

            CompleteGalleryItem(item, movieData);
        }

        /// <summary>
        /// A null movie leaves the tile with only its ID, so a failed lookup shows an empty tile
        /// instead of throwing.
        /// </summary>
        private void CompleteGalleryItem(DataSetHelpers.GalleryItem item, Movie movieData)
        {
            if (movieData != null)
            {
                item.Title = movieData.Title;
                // Box art is attached only when thumbnails are enabled; otherwise Image stays
                // null.
                if (Application.Current.ShowThumbnail)
                {
                    item.Image = movieData.LargeBoxImage;
                }

                string personList = String.Empty;
                if (movieData.Actors != null)
                {
                    foreach (Person actor in movieData.Actors)
                    {
                        DataSetHelpers.AppendCommaSeparatedValue(ref personList, actor.Name);
                    }
                }

                // The cast slot is passed as an empty string, so gallery metadata does not list
                // actors. A positive length selects SearchMetadata2, and zero or less selects
                // SearchMetadata3.
                if (movieData.Length > 0)
                {
                    item.Metadata = String.Format(
                        SearchMetadata2, movieData.Genre, "", movieData.Length,
                        movieData.MpaaRating, movieData.Year, movieData.StarRating);
                }
                else
                {
                    item.Metadata = String.Format(
                        SearchMetadata3, movieData.Genre, "",
                        movieData.Length, movieData.MpaaRating, movieData.Year, movieData.StarRating);
                }

                item.Year = movieData.Year;
                item.Stars = movieData.StarRating;
                // HTML entities in the synopsis are decoded; for example, "&amp;" is shown as "&".
                item.Summary = HttpUtility.HtmlDecode(movieData.Synopsis);
            }
        }

        /// <summary>
        /// Plays with the default delay of 8. Local files, previews and replays after a player
        /// setup use this overload.
        /// </summary>
        private void PlayMovie(string url)
        {
            PlayMovie(url, 8);
        }

        private void PlayMovie(string url, int delay)
        {
            // Busy goes on here and is cleared by CompletedMovieThread after the worker has
            // started playback.
            Application.Current.IsBusy = true;

            PlayerArgs args = new PlayerArgs(url, delay);
            Application.DeferredInvokeOnWorkerThread(InvokeMovieThread, CompletedMovieThread, args);
        }

        public enum PlayerStatus
        {
            Success = 0,
            Failure = 1,
        }

        /// <summary>
        /// Carries the URL and delay to the worker and on to the player setup handlers, which
        /// replay the same URL after setup.
        /// </summary>
        public class PlayerArgs
        {
            public string Url;
            public int Delay;
            public PlayerStatus Status;

            public PlayerArgs(string url)
                :this(url, 0)
            {
            }

            public PlayerArgs(string url, int delay)
            {
                Url = url;
                Delay = delay;
                Status = PlayerStatus.Success;
            }
        }

        private void InvokeMovieThread(object args)
        {
            PlayerArgs paras = (PlayerArgs)args;

            // Routes playback through the local streaming port. Every http scheme prefix in the
            // URL is replaced by a loopback prefix that ends in /movies/, so the original host
            // becomes the first path segment. A local file path has no such prefix and is played
            // unchanged.
            string localhostUrl = String.Format("http://localhost:{0}/movies/", Application.Current.GetStreamingPort);
            string localhostPlaybackUrl = paras.Url.Replace("http://", localhostUrl);

            // Play the movie
            Application.Current.MediaCenterEnvironment.PlayMedia(MediaType.Video, localhostPlaybackUrl, false);
            // Full screen is requested only when the player is not already maximized.
            if (Application.Current.MediaCenterEnvironment.MediaExperience.Transport.PlayState != PlayState.Maximized)
            {
                Application.Current.MediaCenterEnvironment.MediaExperience.GoToFullScreen();
            }
        }

        /// <summary>
        /// Watches the player for up to 30 seconds, in 10 checks. Once Playing has been seen, a
        /// later check that finds any other state offers to set up the extender player. If Playing
        /// never appears, nothing is shown.
        /// </summary>
        private void CompletedMovieThread(object args)
        {
            PlayerArgs paras = (PlayerArgs)args;
            Application.Current.IsBusy = false;

            int attempts = 10;
            bool isPlaying = false;

            for (int i = 0; i < attempts; i++)
            {
                // Sleep for 3 seconds and check if Media player played.
                System.Threading.Thread.Sleep(3000);
                // A check that finds no MediaExperience yet is skipped but still counts toward the
                // ten.
                if (Application.Current.MediaCenterEnvironment.MediaExperience != null)
                {
                    if (Application.Current.MediaCenterEnvironment.MediaExperience.Transport.PlayState != Microsoft.MediaCenter.PlayState.Playing)
                    {
                        // The prompt appears only after playback was seen to start. Yes hands the
                        // same arguments to SetupMoviePlayer and ends the watch; any other answer
                        // ends it too.
                        if (isPlaying == true)
                        {
                            DialogResult noVideoResult = Application.Current.MessageBox(
                                Resources.DetailActionType_UnknownPlayErrorSetup,
                                Resources.DetailActionType_UnableToPlay, 30, true, DialogButtons.Yes, DialogButtons.No);

                            if (noVideoResult == DialogResult.Yes)
                            {
                                Application.Current.BringToForeground();
                                SetupMoviePlayer(paras);
                                return;
                            }
                            break;
                        }
                    }
                    if (Application.Current.MediaCenterEnvironment.MediaExperience.Transport.PlayState == PlayState.Playing && isPlaying == false)
                    {
                        isPlaying = true;
                    }
                }
            }
        }

        /// <summary>
        /// Busy stays on until CompletedSetupMovie runs.
        /// </summary>
        private void SetupMoviePlayer(PlayerArgs args)
        {
            Application.Current.IsBusy = true;
            Application.Current.SetupExtenderPlayer(CompletedSetupMovie, args);
        }

        /// <summary>
        /// A non-zero setup exit code is handed back to the application together with the complete
        /// handler arguments. Exit code zero reports success and plays the same URL again with the
        /// default delay.
        /// </summary>
        private void CompletedSetupMovie(object args)
        {
            Application.CompleteHandlerArgs completeArgs = (Application.CompleteHandlerArgs)args;
            PlayerArgs paras = (PlayerArgs)completeArgs.args;

            Application.Current.IsBusy = false;

            if (completeArgs.process.ExitCode != 0)
            {
                Application.Current.SetupExtenderPlayerComplete(args);
            }
            else
            {
                Application.Current.MessageBox(Resources.DetailActionType_UnknownPlayErrorSetupCompleted,
                    Resources.ExtenderSetup_Title);

                this.PlayMovie(paras.Url);
            }
        }

        /// <summary>
        /// Picks the highest-bitrate stream whose required bandwidth fits the limit. For example,
        /// with limit 1500 and streams (bitrate 500, needs 600), (1000, 1200) and (2000, 2500), the
        /// 1000 stream wins. Ties keep the first stream, bitrate 0 never qualifies, and a null
        /// array or no fitting stream gives null.
        /// </summary>
        private MoviesPlaylistStream GetStreamBasedOnBandwith(int bandwidth, MoviesPlaylistStream[] streams)
        {
            MoviesPlaylistStream playStream = null;
            int bitRate = 0;

            if (streams != null)
            {
                for (int index = 0; index < streams.Length; index++)
                {
                    if (bitRate < streams[index].BitRate && streams[index].RequiredBandwidth <= bandwidth)
                    {
                        playStream = streams[index];
                        bitRate = streams[index].BitRate;
                    }
                }
            }

            return playStream;
        }

        /// <summary>
        /// The download flag selects the episode action set: Download, Cancel or Delete when true,
        /// and play from file or stream when false.
        /// </summary>
        public EpisodePage CreateEpisodePage(long movieId, bool download)
        {
            EpisodePage page = new EpisodePage();
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                page.ParentID = movieId;
                page.Downloading = download;

                this.EpisodePageCommands(page);
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return page;
        }

        /// <summary>
        /// Rebuilds the whole episode list from the parent's playlists. Each episode handler calls
        /// this after acting, so every tile's action reflects the current files and active
        /// downloads.
        /// </summary>
        public EpisodePage EpisodePageCommands(EpisodePage page)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                // Content is created on first use and emptied on later calls, so the same page
                // object can be refreshed in place.
                if (page.Content == null)
                {
                    page.Content = new ArrayListDataSet();
                }
                else if (page.Content.Count > 0)
                {
                    page.Content.Clear();
                }

                Movie movieData = Application.Current.NetFlixSession.GetMovie(page.ParentID);
                MoviePlaylist[] episodeList = Application.Current.NetFlixSession.GetMoviePlayLists(page.ParentID);

                page.Description = movieData.Title;

                foreach (MoviePlaylist episodeData in episodeList)
                {
                    EpisodeResult episode = new EpisodeResult(page, episodeData.ID);
                    episode.Title = episodeData.Title;
                    if (Application.Current.ShowThumbnail)
                    {
                        episode.Image = movieData.SmallBoxImage;
                    }

                    episode.PlayList = episodeData;

                    try
                    {
                        // Details come from a separate lookup for each episode. Any failure,
                        // including a missing field, leaves Metadata2 empty instead of dropping
                        // the episode.
                        JsonMovieDetails details = Application.Current.NetFlixSession.GetJsonDetails(episodeData.ID);

                        if (episodeData.Length > 0)
                        {
                            // The cast slot is empty. A positive episode length picks
                            // SearchMetadata2, and otherwise SearchMetadata3 is used.
                            episode.Metadata2 = String.Format(
                                SearchMetadata2, details.genre, "", episodeData.Length,
                                details.mpaa, details.year, details.starClarityData.average);
                        }
                        else
                        {
                            episode.Metadata2 = String.Format(
                                SearchMetadata3, details.genre, "",
                                episodeData.Length, details.mpaa, details.year, details.starClarityData.average);
                        }
                    }
                    catch (Exception ex)
                    {
                        episode.Metadata2 = String.Empty;
                    }

                    // In download mode, an ID found among ActiveDownloads offers Cancel, an
                    // existing VideosDirectory + ID + ".wmv" file offers Delete, and otherwise
                    // Download is offered. The path is built by plain concatenation, so
                    // VideosDirectory must end with a separator.
                    if (page.Downloading)
                    {
                        bool isDownloading = false;
                        foreach (SearchResult result in Application.Current.ActiveDownloads)
                        {
                            if (result.Id == episodeData.ID)
                            {
                                isDownloading = true;
                                break;
                            }
                        }

                        if (isDownloading)
                        {
                            episode.Type = NetFlixMovieDetailsActionType.CancelDownload;
                            episode.Metadata1 = DetailsCancelDownload;
                        }
                        else if (System.IO.File.Exists(Application.Current.VideosDirectory + episodeData.ID + ".wmv"))
                        {
                            episode.Type = NetFlixMovieDetailsActionType.DeleteDownload;
                            episode.Metadata1 = DetailsDeleteDownload;
                        }
                        else
                        {
                            episode.Type = NetFlixMovieDetailsActionType.Download;
                            episode.Metadata1 = DetailsDownload;
                        }
                    }
                    else
                    {
                        // In play mode the same file check picks local playback. For example,
                        // episode 70012 with 70012.wmv present gets PlayDownload; otherwise it
                        // streams.
                        if (System.IO.File.Exists(Application.Current.VideosDirectory + episodeData.ID + ".wmv"))
                        {
                            episode.Type = NetFlixMovieDetailsActionType.PlayDownload;
                            episode.Metadata1 = DetailsPlayDownload;
                        }
                        else
                        {
                            episode.Type = NetFlixMovieDetailsActionType.PlayStream;
                            episode.Metadata1 = DetailsPlayStream;
                        }
                    }

                    // The handler is deferred by 500 ms and keeps busy on until the chosen
                    // action's handler clears it.
                    episode.Invoked += delegate(object sender, EventArgs args)
                    {
                        Application.Current.IsBusy = true;
                        Application.DeferredInvoke(CreateEpisodeItemInvoke, sender,
                            System.TimeSpan.FromMilliseconds(500));
                    };
                    page.Content.Add(episode);
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return page;
        }

        /// <summary>
        /// Dispatches on the tile's Type. Each of the five listed actions is deferred another 500
        /// ms and leaves busy for its handler to clear; any other Type clears busy at once.
        /// </summary>
        private void CreateEpisodeItemInvoke(object args)
        {
            bool resetBusy = false;
            EpisodeResult item = (EpisodeResult)args;

            try
            {
                switch ((NetFlixMovieDetailsActionType)item.Type)
                {
                    case NetFlixMovieDetailsActionType.PlayStream:
                        Application.DeferredInvoke(EpisodePlayStreamInvoke, args,
                            System.TimeSpan.FromMilliseconds(500));
                        resetBusy = true;
                        break;

                    case NetFlixMovieDetailsActionType.PlayDownload:
                        Application.DeferredInvoke(EpisodePlayDownloadInvoke, args,
                            System.TimeSpan.FromMilliseconds(500));
                        resetBusy = true;
                        break;

                    case NetFlixMovieDetailsActionType.Download:
                        Application.DeferredInvoke(EpisodeDownloadInvoke, args,
                            System.TimeSpan.FromMilliseconds(500));
                        resetBusy = true;
                        break;

                    case NetFlixMovieDetailsActionType.CancelDownload:
                        Application.DeferredInvoke(EpisodeCancelDownloadInvoke, args,
                            System.TimeSpan.FromMilliseconds(500));
                        resetBusy = true;
                        break;

                    case NetFlixMovieDetailsActionType.DeleteDownload:
                        Application.DeferredInvoke(EpisodeDeleteDownloadInvoke, args,
                            System.TimeSpan.FromMilliseconds(500));
                        resetBusy = true;
                        break;

                    default:
                        break;
                }
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// When UseSLPlayer is set, GoToSLPlayer gets the episode ID directly. Otherwise the proxy
        /// must be available and a stream within MaxStreamBandwidth must exist. Only a started
        /// PlayMovie keeps busy on, for CompletedMovieThread to clear.
        /// </summary>
        private void EpisodePlayStreamInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                EpisodeResult item = (EpisodeResult)args;
                EpisodePage page = (EpisodePage)item.Owner;

                if (Application.Current.MediaCenterEnvironment != null)
                {
                    if (Application.Current.UseSLPlayer)
                    {
                        Application.Current.GoToSLPlayer(item.Id);
                    }
                    else if (Application.Current.IsDownloadProxyAvailable())
                    {
                        MoviesPlaylistStream streamData =
                            GetStreamBasedOnBandwith(Application.Current.MaxStreamBandwidth,
                            Application.Current.NetFlixSession.GetMovieStreams(item.Id));

                        if (streamData != null)
                        {
                            PlayMovie(streamData.Url, streamData.DelayBeforePlay);
                            resetBusy = true;
                        }
                        else
                        {
                            string movieTitle = item.Title;
                            string dialogMessage = String.Format(Resources.DetailActionType_PlayStreamError, movieTitle);
                            Application.Current.MessageBox(dialogMessage, DetailsPlayStream);
                        }
                    }
                    else
                    {
                        Application.Current.MessageBox(Resources.DMSNotInstalledDialog_Text, DetailsPlayStream);
                    }
                }

                // The list is rebuilt after every outcome, including when the Media Center
                // environment is missing and nothing plays.
                EpisodePageCommands(page);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        private void EpisodePlayDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                EpisodeResult item = (EpisodeResult)args;
                EpisodePage page = (EpisodePage)item.Owner;

                if (Application.Current.MediaCenterEnvironment != null)
                {
                    // Plays the file named by the playlist ID, the same name that
                    // EpisodeDownloadInvoke writes and EpisodePageCommands checks.
                    string file = Application.Current.VideosDirectory + item.PlayList.ID + ".wmv";
                    PlayMovie(file);
                    resetBusy = true;
                }

                EpisodePageCommands(page);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Starts one episode's download at the best stream within MaxDownloadBandwidth. If that ID
        /// is already active, the tile just switches to Cancel.
        /// </summary>
        private void EpisodeDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                EpisodeResult item = (EpisodeResult)args;
                EpisodePage page = (EpisodePage)item.Owner;
                MoviePlaylist playlist = item.PlayList;
                MoviesPlaylistStream streamData =
                    GetStreamBasedOnBandwith(Application.Current.MaxDownloadBandwidth,
                    Application.Current.NetFlixSession.GetMovieStreams(item.Id));

                // Look if item is in active download
                bool activeDownload = false;
                foreach (SearchResult result in Application.Current.ActiveDownloads)
                {
                    if (result.Id == item.Id)
                    {
                        activeDownload = true;
                        break;
                    }
                }

                if (activeDownload == false)
                {
                    // With no stream that fits the download bandwidth, the user is told that the
                    // download cannot be started.
                    if (streamData == null)
                    {
                        Application.Current.MessageBox(
                            Resources.DownloadFailedDialog_Text,
                            Resources.DownloadFailedDialog_Caption);
                        // Returning here skips the list rebuild, but the finally still clears
                        // busy.
                        return;
                    }

                    // The result's ParentId is the episode page's parent, so the completion prompt
                    // opens the parent's details. If the lookup does not return the episode
                    // itself, the Id is forced to the episode and the title becomes "Title,
                    // Episode", as in the constructor's renaming.
                    SearchResult searchResult = CreateSearchResult(
                        Application.Current.NetFlixSession.GetMovie(item.Id), page.ParentID);

                    if (searchResult.Id != item.Id)
                    {
                        searchResult.Id = item.Id;
                        searchResult.Title = searchResult.Title + ", " + item.Title;
                    }

                    Uri uri = new Uri(streamData.Url);
                    string downloadFileName = uri.Segments[uri.Segments.Length - 1];
                    // Up to five tries. Each failure resets the download proxy before the next
                    // try, only the fifth failure is reported, and a success ends the loop.
                    for (int attemptCount = 0; attemptCount < 5; attemptCount++)
                    {
                        try
                        {
                            // The target file is named by the playlist ID, the name that
                            // EpisodePageCommands and EpisodePlayDownloadInvoke look for.
                            Application.Current.DownloadProxy.InitiateDownload(this,
                                searchResult, uri,
                                Application.Current.VideosDirectory + playlist.ID + ".wmv",
                                streamData.UserAgent);

                            if (Application.Current.MediaCenterEnvironment != null)
                            {
                                string movieTitle = item.Title;
                                string dialogMessage = String.Format(DownloadDialogText, movieTitle);
                                Application.Current.MessageBox(dialogMessage, DownloadDialogCaption);

                                // The tile switches to Cancel only when the environment exists.
                                // The rebuild below then recomputes every tile from
                                // ActiveDownloads and the files on disk.
                                item.Type = NetFlixMovieDetailsActionType.CancelDownload;
                                item.Metadata1 = DetailsCancelDownload;
                            }

                            attemptCount = 5;
                            break; // Break out of the for loop.

                        }
                        catch (Exception ex)
                        {
                            if (attemptCount == 4) // This is the last attempt.
                            {
                                if (Application.Current.MediaCenterEnvironment != null)
                                {
                                    Application.Current.MessageBox(
                                        Resources.DownloadFailedDialog_Text,
                                        Resources.DownloadFailedDialog_Caption);
                                }
                            }

                            // Try to reset the download proxy, it may be the source of the exception.
                            Application.Current.ResetDownloadProxy();
                        }
                    }
                }
                else
                {
                    item.Type = NetFlixMovieDetailsActionType.CancelDownload;
                    item.Metadata1 = DetailsCancelDownload;
                }

                EpisodePageCommands(page);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Cancels with a result built from the lookup of the episode ID and the page's parent. It
        /// retries up to five times, resets the proxy after each failure and reports only the last
        /// failure.
        /// </summary>
        private void EpisodeCancelDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                EpisodeResult item = (EpisodeResult)args;
                EpisodePage page = (EpisodePage)item.Owner;

                for (int attemptCount = 0; attemptCount < 5; attemptCount++)
                {
                    try
                    {
                        SearchResult searchResult = CreateSearchResult(
                            Application.Current.NetFlixSession.GetMovie(item.Id), page.ParentID);
                        Application.Current.DownloadProxy.CancelDownload(this, searchResult);

                        if (Application.Current.MediaCenterEnvironment != null)
                        {
                            string movieTitle = item.Title;
                            string dialogMessage = String.Format(CancelDialogText, movieTitle);
                            Application.Current.MessageBox(dialogMessage, CancelDialogCaption);

                            item.Type = NetFlixMovieDetailsActionType.Download;
                            item.Metadata1 = DetailsDownload;
                        }

                        attemptCount = 5;
                        break; // Break out of the for loop.

                    }
                    catch (Exception ex)
                    {
                        if (attemptCount == 4) // This is the last attempt.
                        {
                            if (Application.Current.MediaCenterEnvironment != null)
                            {
                                Application.Current.MessageBox(
                                    Resources.CancelFailedDialog_Text,
                                    Resources.CancelFailedDialog_Caption);
                            }
                        }

                        // Try to reset the download proxy, it may be the source of the exception.
                        Application.Current.ResetDownloadProxy();
                    }
                }

                EpisodePageCommands(page);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Deletes only after a Yes in the confirmation dialog. Failures in the dialog, move or
        /// delete are ignored, and the list is still rebuilt.
        /// </summary>
        private void EpisodeDeleteDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                EpisodeResult item = (EpisodeResult)args;
                EpisodePage page = (EpisodePage)item.Owner;

                try
                {
                    if (Application.Current.MediaCenterEnvironment != null)
                    {
                        string message = String.Format(Resources.DetailActionType_DeleteDownloadDialog, item.Title);
                        DialogResult deleteResult = Application.Current.MessageBox(
                            message, Resources.DetailActionType_DeleteDownload, 30, true, DialogButtons.Yes, DialogButtons.No);

                        if (deleteResult == DialogResult.Yes)
                        {
                            if (System.IO.File.Exists(Application.Current.VideosDirectory + item.Id + ".wmv"))
                            {
                                string originalFile = Application.Current.VideosDirectory + item.Id + ".wmv";
                                string finalFile = Application.Current.VideosDirectory + item.Id + ".tmp";

                                // The .wmv is first moved to the same ID with a .tmp extension and
                                // then deleted. Once the move succeeds, the episode no longer
                                // counts as downloaded, even if the delete then fails.
                                System.IO.File.Move(originalFile, finalFile);
                                System.IO.File.Delete(finalFile);

                                item.Type = NetFlixMovieDetailsActionType.Download;
                                item.Metadata1 = DetailsDownload;
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                }

                EpisodePageCommands(page);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// A null movie gives an empty page with no commands. Otherwise the page's fields, metadata
        /// and commands are filled from the movie.
        /// </summary>
        public DetailsPage CreateDetailsPage(long movieId)
        {
            DetailsPage page = new DetailsPage();
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                Movie movieData = Application.Current.NetFlixSession.GetMovie(movieId);

                if (movieData != null)
                {
                    page.Title = movieData.Title;
                    page.Summary = HttpUtility.HtmlDecode(movieData.Synopsis);
                    page.BackgroundImage = movieData.LargeBoxImage;
                    page.Mpaa = movieData.MpaaRating;
                    page.Rating = movieData.StarRating;
                    page.Genre = movieData.Genre;

                    string personList = String.Empty;
                    if (movieData.Actors != null)
                    {
                        foreach (Person actor in movieData.Actors)
                        {
                            DataSetHelpers.AppendCommaSeparatedValue(ref personList, actor.Name);
                        }
                    }

                    // Details metadata includes the comma-separated cast built above.
                    // DetailsMetadata is used for a positive length and DetailsMetadata1
                    // otherwise.
                    if (movieData.Length > 0)
                    {
                        page.Metadata = String.Format(
                            DetailsMetadata, movieData.Genre, personList, movieData.Length,
                            movieData.MpaaRating, movieData.Year, movieData.StarRating);
                    }
                    else
                    {
                        page.Metadata = String.Format(
                            DetailsMetadata1, movieData.Genre, personList,
                            movieData.Length, movieData.MpaaRating, movieData.Year, movieData.StarRating);
                    }

                    this.CreateDetailsCommands(page, movieData);
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return page;
        }

        /// <summary>
        /// Returns the 1-based position of the ID in the session's DVD queue, or 0 when it is
        /// absent or on any error. For example, with queue [5, 9, 12], ID 9 gives 2 and ID 7 gives
        /// 0.
        /// </summary>
        private int LocateInQueue(long movieId)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                NetFlixSession session = Application.Current.NetFlixSession;
                List<long> movieQueueList = session.MovieQueueList;

                int index = 0;
                foreach (long queueId in movieQueueList)
                {
                    index++;
                    if (queueId == movieId)
                    {
                        Application.Current.IsBusy = isBusy;
                        return index;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return 0;
        }

        /// <summary>
        /// Runs the same 1-based search over the instant queue. Callers use only whether the result
        /// is above zero.
        /// </summary>
        private int LocateInInstantQueue(long movieId)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                NetFlixSession session = Application.Current.NetFlixSession;
                List<long> movieQueueList = session.InstantQueueList;

                int index = 0;
                foreach (long queueId in movieQueueList)
                {
                    index++;
                    if (queueId == movieId)
                    {
                        Application.Current.IsBusy = isBusy;
                        return index;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return 0;
        }

        /// <summary>
        /// Rebuilds the command list from current state, and every command acts on the movie's
        /// ParentID. For example, a Watch title with no local file, no active download, UseSLPlayer
        /// off, in the instant queue, third in the DVD queue and not a favorite gets Play,
        /// Download, Remove from instant queue, Remove from queue, Move to top and Add to
        /// favorites.
        /// </summary>
        private void CreateDetailsCommands(DetailsPage page, Movie movieData)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            bool play = false;
            try
            {
                // Create a commands dataset.
                if (page.Commands == null)
                {
                    page.Commands = new ArrayListDataSet(page);
                }
                else if (page.Commands.Count > 0)
                {
                    page.Commands.Clear();
                }

                if (ViewType == ViewingTypes.Watch)
                {
                    play = true;
                }
                else if (ViewType == ViewingTypes.Browse)
                {
                    // Browse titles offer playback only when the playlist lookup returns an array.
                    // A null result leaves just Preview plus the queue and favorites commands.
                    MoviePlaylist[] playList = Application.Current.NetFlixSession.GetMoviePlayLists(movieData.ParentID);

                    if (playList != null)
                    {
                        play = true;
                    }
                }

                if (play)
                {
                    // The local file is VideosDirectory plus the movie's Filename, the same path
                    // that DownloadInvoke writes and DeleteDownloadInvoke removes.
                    if (System.IO.File.Exists(Application.Current.VideosDirectory + movieData.Filename))
                    {
                        CreateDetailsCommand(page, DetailsPlayDownload, (int)NetFlixMovieDetailsActionType.PlayDownload, movieData.Title, movieData.ParentID);
                    }
                    else
                    {
                        CreateDetailsCommand(page, DetailsPlayStream, (int)NetFlixMovieDetailsActionType.PlayStream, movieData.Title, movieData.ParentID);
                    }

                    // Look if item is in active download
                    bool activeDownload = false;
                    foreach (SearchResult result in Application.Current.ActiveDownloads)
                    {
                        if (result.Id == movieData.ParentID)
                        {
                            activeDownload = true;
                            break;
                        }
                    }

                    // Cancel takes precedence over Delete. Download is hidden when UseSLPlayer is
                    // set, so such a title with no file and no active download gets none of the
                    // three.
                    if (activeDownload)
                    {
                        CreateDetailsCommand(page, DetailsCancelDownload, (int)NetFlixMovieDetailsActionType.CancelDownload, movieData.Title, movieData.ParentID);
                    }
                    else if (System.IO.File.Exists(Application.Current.VideosDirectory + movieData.Filename))
                    {
                        CreateDetailsCommand(page, DetailsDeleteDownload, (int)NetFlixMovieDetailsActionType.DeleteDownload, movieData.Title, movieData.ParentID);
                    }
                    else if (Application.Current.UseSLPlayer == false)
                    {
                        CreateDetailsCommand(page, DetailsDownload, (int)NetFlixMovieDetailsActionType.Download, movieData.Title, movieData.ParentID);
                    }

                    int instantLocate = LocateInInstantQueue(movieData.ParentID);
                    if (instantLocate > 0)
                    {
                        CreateDetailsCommand(page, DetailsRemoveFromInstantQueue, (int)NetFlixMovieDetailsActionType.RemoveFromInstantQueue, null, movieData.ParentID);
                    }
                    else
                    {
                        CreateDetailsCommand(page, DetailsAddToInstantQueue, (int)NetFlixMovieDetailsActionType.AddToInstantQueue, null, movieData.ParentID);
                    }
                }
                else
                {
                    CreateDetailsCommand(page, DetailsPreview, (int)NetFlixMovieDetailsActionType.Preview, null, movieData.ParentID);
                }

                int locate = LocateInQueue(movieData.ParentID);
                if (locate > 0)
                {
                    CreateDetailsCommand(page, DetailsRemoveFromQueue, (int)NetFlixMovieDetailsActionType.RemoveFromQueue, null, movieData.ParentID);
                    // Move to top appears only when the title is queued below the first position.
                    if (locate > 1)
                    {
                        CreateDetailsCommand(page, DetailsMoveToTop, (int)NetFlixMovieDetailsActionType.MoveToTop, null, movieData.ParentID);
                    }
                }
                else
                {
                    CreateDetailsCommand(page, DetailsAddToQueue, (int)NetFlixMovieDetailsActionType.AddToQueue, null, movieData.ParentID);
                }

                // Favorites membership is checked by ParentID, matching the keys that the
                // favorites handlers add and remove.
                if (Application.Current.FavoritesList.Contains(movieData.ParentID) == true)
                {
                    CreateDetailsCommand(page, Resources.FavoriteListings_RemoveFrom, (int)NetFlixMovieDetailsActionType.RemoveFromFavorites, null, movieData.ParentID);
                }
                else
                {
                    CreateDetailsCommand(page, Resources.FavoriteListings_AddTo, (int)NetFlixMovieDetailsActionType.AddToFavorites, null, movieData.ParentID);
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }
        
        /// <summary>
        /// value holds the title for play and download commands and null for the rest. Preview
        /// later overwrites it with the preview URL.
        /// </summary>
        private void CreateDetailsCommand(DetailsPage page, string description, int type, string value, long itemId)
        {
            DataSetHelpers.DetailsCommand command = new DataSetHelpers.DetailsCommand(page, description);
            command.Type = type;
            command.Value = value;
            command.ItemId = itemId;
            // Invocation is deferred one tick and turns busy on. OnDetailsActionInvoked, or the
            // handler it schedules, clears busy again.
            command.Invoked += delegate(object sender, EventArgs e)
            {
                Application.Current.IsBusy = true;
                Application.DeferredInvoke(OnDetailsActionInvoked, sender, System.TimeSpan.FromTicks(1));
            };

            page.Commands.Add(command);
        }

        /// <summary>
        /// Play, download, cancel and delete first look up the title's playlists. More than one
        /// playlist opens the episode page (play mode for the play actions, download mode for the
        /// rest); one or none acts on the title itself after 500 ms.
        /// </summary>
        private void OnDetailsActionInvoked(object args)
        {
            DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
            switch ((NetFlixMovieDetailsActionType)command.Type)
            {
                case NetFlixMovieDetailsActionType.PlayStream:
                    {
                        MoviePlaylist[] playList = Application.Current.NetFlixSession.GetMoviePlayLists(command.ItemId);
                        if (playList != null && playList.Length > 1)
                        {
                            Application.DeferredInvoke(PlayEpisodesInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            Application.DeferredInvoke(PlayStreamInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                    }
                    break;

                case NetFlixMovieDetailsActionType.PlayDownload:
                    {
                        MoviePlaylist[] playList = Application.Current.NetFlixSession.GetMoviePlayLists(command.ItemId);
                        if (playList != null && playList.Length > 1)
                        {
                            Application.DeferredInvoke(PlayEpisodesInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            Application.DeferredInvoke(PlayDownloadInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                    }
                    break;

                case NetFlixMovieDetailsActionType.Preview:
                    {
                        string previewUrl = Application.Current.NetFlixSession.GetMoviePreview(command.ItemId);

                        // Only a non-empty preview URL is played, and it is stored in
                        // command.Value for PreviewInvoke. Otherwise a message captioned with the
                        // command label is shown and busy is cleared here.
                        if (previewUrl != null && previewUrl != "")
                        {
                            command.Value = previewUrl;
                            Application.DeferredInvoke(PreviewInvoke, command, System.TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            string movieTitle = command.Description;
                            string dialogMessage = String.Format(Resources.DetailActionType_NoPreviewForMovie);
                            Application.Current.MessageBox(dialogMessage, movieTitle, 10);

                            Application.Current.IsBusy = false;
                        }
                    }
                    break;

                case NetFlixMovieDetailsActionType.AddToQueue:
                    Application.DeferredInvoke(AddToQueueInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.AddToInstantQueue:
                    Application.DeferredInvoke(AddToInstantQueueInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.RemoveFromQueue:
                    Application.DeferredInvoke(RemoveFromQueueInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.RemoveFromInstantQueue:
                    Application.DeferredInvoke(RemoveFromInstantQueueInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.MoveToTop:
                    Application.DeferredInvoke(MoveToTopInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.AddToFavorites:
                    Application.DeferredInvoke(AddToFavoritesInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.RemoveFromFavorites:
                    Application.DeferredInvoke(RemoveFromFavoritesInvoke, args,
                        System.TimeSpan.FromMilliseconds(500));
                    break;

                case NetFlixMovieDetailsActionType.Download:
                    {
                        MoviePlaylist[] playList = Application.Current.NetFlixSession.GetMoviePlayLists(command.ItemId);
                        if (playList != null && playList.Length > 1)
                        {
                            Application.DeferredInvoke(DownloadEpisodesInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            Application.DeferredInvoke(DownloadInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                    }
                    break;

                case NetFlixMovieDetailsActionType.CancelDownload:
                    {
                        MoviePlaylist[] playList = Application.Current.NetFlixSession.GetMoviePlayLists(command.ItemId);
                        if (playList != null && playList.Length > 1)
                        {
                            Application.DeferredInvoke(DownloadEpisodesInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            Application.DeferredInvoke(CancelDownloadInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                    }
                    break;

                case NetFlixMovieDetailsActionType.DeleteDownload:
                    {
                        MoviePlaylist[] playList = Application.Current.NetFlixSession.GetMoviePlayLists(command.ItemId);
                        if (playList != null && playList.Length > 1)
                        {
                            Application.DeferredInvoke(DownloadEpisodesInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                        else
                        {
                            Application.DeferredInvoke(DeleteDownloadInvoke, args, System.TimeSpan.FromMilliseconds(500));
                        }
                    }
                    break;

                default:
                    {
                        // Unknown types report an error captioned with the command label and clear
                        // busy, since no handler is scheduled.
                        string movieTitle = command.Description;
                        string dialogMessage = String.Format(Resources.DetailActionType_UnknownPlayError);
                        Application.Current.MessageBox(dialogMessage, movieTitle);

                        Application.Current.IsBusy = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens the episode page in play mode for the command's title. Busy is always cleared
        /// afterwards.
        /// </summary>
        private void PlayEpisodesInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;

                EpisodePage episodePage = CreateEpisodePage(itemId, false);
                Application.Current.GoToEpisodes(episodePage);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Same as PlayEpisodesInvoke but in download mode. It serves download, cancel and delete
        /// on titles with several playlists.
        /// </summary>
        private void DownloadEpisodesInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;

                EpisodePage episodePage = CreateEpisodePage(itemId, true);
                Application.Current.GoToEpisodes(episodePage);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Plays the local file through PlayMovie. Busy stays on for CompletedMovieThread when
        /// playback starts, and the commands are rebuilt either way.
        /// </summary>
        private void PlayDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                if (Application.Current.MediaCenterEnvironment != null)
                {
                    string file = Application.Current.VideosDirectory + movieData.Filename;
                    PlayMovie(file);
                    resetBusy = true;
                }

                CreateDetailsCommands(page, movieData);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Uses the same routing as EpisodePlayStreamInvoke, but for a whole title. When
        /// UseSLPlayer is set, GoToSLPlayer gets the ID; otherwise the best stream within
        /// MaxStreamBandwidth is played, or a message is shown.
        /// </summary>
        private void PlayStreamInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                if (Application.Current.MediaCenterEnvironment != null)
                {
                    if (Application.Current.UseSLPlayer)
                    {
                        Application.Current.GoToSLPlayer(itemId);
                    }
                    else if (Application.Current.IsDownloadProxyAvailable())
                    {
                        MoviesPlaylistStream streamData =
                            GetStreamBasedOnBandwith(Application.Current.MaxStreamBandwidth,
                            Application.Current.NetFlixSession.GetMovieStreams(itemId));

                        if (streamData != null)
                        {
                            PlayMovie(streamData.Url, streamData.DelayBeforePlay);
                            resetBusy = true;
                        }
                        else
                        {
                            string movieTitle = movieData.Title;
                            string dialogMessage = String.Format(Resources.DetailActionType_PlayStreamError, movieTitle);
                            Application.Current.MessageBox(dialogMessage, DetailsPlayStream);
                        }
                    }
                    else
                    {
                        Application.Current.MessageBox(Resources.DMSNotInstalledDialog_Text, DetailsPlayStream);
                    }
                }

                CreateDetailsCommands(page, movieData);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Plays the preview URL stored in command.Value with the default delay, through the same
        /// loopback rewrite as streams.
        /// </summary>
        private void PreviewInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                if (Application.Current.MediaCenterEnvironment != null)
                {
                    PlayMovie(value);
                    resetBusy = true;
                }

                CreateDetailsCommands(page, movieData);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Adds the title to the DVD queue, rebuilds the commands so the queue buttons follow the
        /// session's list, then shows the title under the action's label. Busy is cleared in the
        /// finally on every path.
        /// </summary>
        private void AddToQueueInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                Application.Current.NetFlixSession.AddToQueue(itemId);

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, DetailsAddToQueue);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Same steps as AddToQueueInvoke, but for the instant queue, whose state drives the
        /// instant-queue command.
        /// </summary>
        private void AddToInstantQueueInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                Application.Current.NetFlixSession.AddToInstantQueue(itemId);

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, DetailsAddToInstantQueue);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Removes the title from the DVD queue, then rebuilds the commands and confirms with the
        /// title.
        /// </summary>
        private void RemoveFromQueueInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                Application.Current.NetFlixSession.DeleteFromQueue(itemId);

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, DetailsRemoveFromQueue);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Removes the title from the instant queue, rebuilds the commands and confirms with the
        /// title.
        /// </summary>
        private void RemoveFromInstantQueueInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                Application.Current.NetFlixSession.DeleteFromInstantQueue(itemId);

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, DetailsRemoveFromInstantQueue);

                // When the category gallery shows the WatchNow instant-queue filter, the tile is
                // removed at once so the list matches the queue.
                if (Application.Current.CategoryMenu != null && Application.Current.CategoryMenu.Page != null)
                {
                    DataSetHelpers.Filter filter = (DataSetHelpers.Filter)Application.Current.CategoryMenu.Page.Filters.Chosen;
                    if (this.MovieType == NetFlixMovieTypes.WatchNow && filter.FilterId == (int)WatchNowMovieFilters.InQueueWatchNow)
                    {
                        Application.Current.CategoryMenu.Page.DeleteByMovieID(itemId);
                    }
                }

            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Moves the title to the top of the DVD queue, rebuilds the commands and confirms.
        /// </summary>
        private void MoveToTopInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                // Position 1 is the top in the same 1-based numbering that LocateInQueue returns.
                Application.Current.NetFlixSession.ReorderQueue(itemId, 1);

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, DetailsMoveToTop);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Favorites are used as keys only, and the stored value is null. An existing key is not
        /// added again.
        /// </summary>
        private void AddToFavoritesInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                DetailsPage page = (DetailsPage)command.Owner;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                if (Application.Current.FavoritesList.Contains(itemId) == false)
                {
                    Application.Current.FavoritesList.Add(itemId, null);
                }

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, Resources.FavoriteListings_AddedToList);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Drops the title from favorites when present, rebuilds the commands and confirms.
        /// </summary>
        private void RemoveFromFavoritesInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                DetailsPage page = (DetailsPage)command.Owner;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                if (Application.Current.FavoritesList.Contains(itemId) == true)
                {
                    Application.Current.FavoritesList.Remove(itemId);
                }

                CreateDetailsCommands(page, movieData);
                Application.Current.MessageBox(movieData.Title, Resources.FavoriteListings_RemovedFromList);

                // Removes the tile from the gallery when it is showing the YourQueue favorites
                // filter.
                if (Application.Current.CategoryMenu != null && Application.Current.CategoryMenu.Page != null)
                {
                    DataSetHelpers.Filter filter = (DataSetHelpers.Filter)Application.Current.CategoryMenu.Page.Filters.Chosen;
                    if (MovieType == NetFlixMovieTypes.YourQueue && filter.FilterId == (int)YourQueueMovieFilters.YourFavorites)
                    {
                        Application.Current.CategoryMenu.Page.DeleteByMovieID(itemId);
                    }
                }
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Downloads the whole title to VideosDirectory + Filename. With no stream within
        /// MaxDownloadBandwidth, or when the title is already downloading, nothing happens and the
        /// commands are not rebuilt; busy is still cleared.
        /// </summary>
        private void DownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);
                MoviesPlaylistStream streamData =
                    GetStreamBasedOnBandwith(Application.Current.MaxDownloadBandwidth,
                    Application.Current.NetFlixSession.GetMovieStreams(itemId));

                if (streamData != null)
                {
                    // Look if item is in active download
                    bool activeDownload = false;
                    foreach (SearchResult result in Application.Current.ActiveDownloads)
                    {
                        if (result.Id == itemId)
                        {
                            activeDownload = true;
                            break;
                        }
                    }

                    if (activeDownload == false)
                    {
                        SearchResult searchResult = CreateSearchResult(movieData);
                        Uri uri = new Uri(streamData.Url);
                        string downloadFileName = uri.Segments[uri.Segments.Length - 1];
                        // Up to five tries. Each failure resets the download proxy before the next
                        // one, only the fifth failure is reported, and a success ends the loop.
                        for (int attemptCount = 0; attemptCount < 5; attemptCount++)
                        {
                            try
                            {
                                // The target is VideosDirectory + Filename, the same path that
                                // CreateDetailsCommands tests.
                                Application.Current.DownloadProxy.InitiateDownload(this, 
                                    searchResult, uri, 
                                    Application.Current.VideosDirectory + movieData.Filename,
                                    streamData.UserAgent);

                                if (Application.Current.MediaCenterEnvironment != null)
                                {
                                    string movieTitle = movieData.Title;
                                    string dialogMessage = String.Format(DownloadDialogText, movieTitle);
                                    Application.Current.MessageBox(dialogMessage, DownloadDialogCaption);
                                }
                                
                                attemptCount = 5;
                                break; // Break out of the for loop.

                            }
                            catch (Exception ex)
                            {
                                if (attemptCount == 4) // This is the last attempt.
                                {
                                    if (Application.Current.MediaCenterEnvironment != null)
                                    {
                                        Application.Current.MessageBox(
                                            Resources.DownloadFailedDialog_Text,
                                            Resources.DownloadFailedDialog_Caption);
                                    }
                                }

                                // Try to reset the download proxy, it may be the source of the exception.
                                Application.Current.ResetDownloadProxy();
                            }
                        }
                        // Rebuilt after the tries, whether they succeeded or not.
                        CreateDetailsCommands(page, movieData);
                    }
                }
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Cancels using a result built from the movie, retrying five times with a proxy reset
        /// after each failure. The commands are rebuilt afterwards.
        /// </summary>
        private void CancelDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                for (int attemptCount = 0; attemptCount < 5; attemptCount++)
                {
                    try
                    {
                        SearchResult searchResult = CreateSearchResult(movieData);
                        Application.Current.DownloadProxy.CancelDownload(this, searchResult);

                        if (Application.Current.MediaCenterEnvironment != null)
                        {
                            string movieTitle = movieData.Title;
                            string dialogMessage = String.Format(CancelDialogText, movieTitle);
                            Application.Current.MessageBox(dialogMessage, CancelDialogCaption);
                        }

                        attemptCount = 5;
                        break; // Break out of the for loop.

                    }
                    catch (Exception ex)
                    {
                        if (attemptCount == 4) // This is the last attempt.
                        {
                            if (Application.Current.MediaCenterEnvironment != null)
                            {
                                Application.Current.MessageBox(
                                    Resources.CancelFailedDialog_Text,
                                    Resources.CancelFailedDialog_Caption);
                            }
                        }

                        // Try to reset the download proxy, it may be the source of the exception.
                        Application.Current.ResetDownloadProxy();
                    }
                }

                CreateDetailsCommands(page, movieData);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Deletes the title's file after a Yes, first moving it to a name with .tmp appended.
        /// Errors in this part are ignored, and the commands are still rebuilt.
        /// </summary>
        private void DeleteDownloadInvoke(object args)
        {
            bool resetBusy = false;

            try
            {
                DataSetHelpers.DetailsCommand command = (DataSetHelpers.DetailsCommand)args;
                NetFlixMovieDetailsActionType type = (NetFlixMovieDetailsActionType)command.Type;
                DetailsPage page = (DetailsPage)command.Owner;
                string value = command.Value;
                long itemId = command.ItemId;
                Movie movieData = Application.Current.NetFlixSession.GetMovie(itemId);

                try
                {
                    if (Application.Current.MediaCenterEnvironment != null)
                    {
                        string message = String.Format(Resources.DetailActionType_DeleteDownloadDialog, movieData.Title);
                        DialogResult deleteResult = Application.Current.MessageBox(
                            message, Resources.DetailActionType_DeleteDownload, 30, true, DialogButtons.Yes, DialogButtons.No);

                        if (deleteResult == DialogResult.Yes)
                        {
                            if (System.IO.File.Exists(Application.Current.VideosDirectory + movieData.Filename))
                            {
                                string originalFile = Application.Current.VideosDirectory + movieData.Filename;
                                string finalFile = Application.Current.VideosDirectory + movieData.Filename + ".tmp";

                                System.IO.File.Move(originalFile, finalFile);
                                System.IO.File.Delete(finalFile);

                                if (Application.Current.CategoryMenu != null && Application.Current.CategoryMenu.Page != null)
                                {
                                    // WatchLater lists are built from files on disk, so that
                                    // category also drops the tile from its gallery.
                                    if (MovieType == NetFlixMovieTypes.WatchLater)
                                    {
                                        Application.Current.CategoryMenu.Page.DeleteByMovieID(itemId);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                CreateDetailsCommands(page, movieData);
            }
            finally
            {
                if (resetBusy == false)
                {
                    Application.Current.IsBusy = false;
                }
            }
        }

        #region Mainpage
        /// <summary>
        /// Search is offered only for WatchNow and BrowseDVDs, the two types that Search sends to
        /// their own finders.
        /// </summary>
        public override bool AllowSearch()
        {
            switch (MovieType)
            {
                case NetFlixMovieTypes.WatchNow:
                case NetFlixMovieTypes.BrowseDVDs:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Always returns true. Results arrive through searchCallback together with context.
        /// </summary>
        public override bool Search(string value, NetFlixSession.MovieProcessCallback searchCallback, object context)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                NetFlixSession session = Application.Current.NetFlixSession;
                string url_name;

                switch (MovieType)
                {
                    case NetFlixMovieTypes.BrowseDVDs:
                    default:
                        // The search text is URL-encoded into the relative URL, and "{0}" is
                        // left for the session to fill with the row index. BrowseDVDs and any
                        // unlisted type take this path.
                        url_name = "/Search?v1=" + HttpUtility.UrlEncode(value) + "&row={0}&type=title&dtl=1";
                        session.FindMovies(value, 
                            "http://www.netflix.com", url_name,
                            searchCallback, context);
                        break;

                    case NetFlixMovieTypes.WatchNow:
                        // WatchNow searches only watchable titles, with the same encoded query and
                        // row placeholder.
                        url_name = "/WiSearch?v1=" + HttpUtility.UrlEncode(value) + "&row={0}&type=title&dtl=1";
                        session.FindWatchableMovies(value,
                            "http://www.netflix.com", url_name,
                            searchCallback, context);
                        break;
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }

            return true;
        }

        /// <summary>
        /// Results made without a parent get ParentId 0.
        /// </summary>
        public override SearchResult CreateSearchResult(Movie movieData)
        {
            return this.CreateSearchResult(movieData, 0);
        }

        /// <summary>
        /// The Id is the movie's ID, or 0 for a null movie. parentID is stored as given, and it is
        /// what the result opens when invoked.
        /// </summary>
        public override SearchResult CreateSearchResult(Movie movieData, long parentID)
        {
            SearchResult searchResult = new SearchResult(movieData != null ? movieData.ID : 0, parentID);
            searchResult.Type = SearchType;

            // The title and the Metadata fields are filled only when a movie is given.
            if (movieData != null)
            {
                searchResult.Title = movieData.Title;

                string personList = String.Empty;
                if (movieData.Actors != null)
                {
                    foreach (Person actor in movieData.Actors)
                    {
                        DataSetHelpers.AppendCommaSeparatedValue(ref personList, actor.Name);
                    }
                }

                // Metadata1 always uses SearchMetadata1 with the cast list. Metadata2 uses
                // SearchMetadata2 or SearchMetadata3, depending on whether the length is positive.
                searchResult.Metadata1 = String.Format(
                    SearchMetadata1, movieData.Genre, personList, movieData.Length,
                    movieData.MpaaRating, movieData.Year, movieData.StarRating);

                if (movieData.Length > 0)
                {
                    searchResult.Metadata2 = String.Format(
                        SearchMetadata2, movieData.Genre, personList, movieData.Length,
                        movieData.MpaaRating, movieData.Year, movieData.StarRating);
                }
                else
                {
                    searchResult.Metadata2 = String.Format(
                        SearchMetadata3, movieData.Genre, personList,
                        movieData.Length, movieData.MpaaRating, movieData.Year, movieData.StarRating);
                }
            }

            if (movieData != null && Application.Current.ShowThumbnail)
            {
                searchResult.Image = movieData.LargeBoxImage;
            }

            // Invoking the result opens the details page for its ParentId after 500 ms, with busy
            // on until then.
            searchResult.Invoked += delegate(object sender, EventArgs args)
            {
                Application.Current.IsBusy = true;
                Application.DeferredInvoke(CreateSearchResultInvoked,
                    sender, System.TimeSpan.FromMilliseconds(500));
            };

            return searchResult;
        }

        /// <summary>
        /// Opens by ParentId rather than Id, so an episode result opens its parent title.
        /// </summary>
        public void CreateSearchResultInvoked(object args)
        {
            SearchResult item = (SearchResult)args;
            DetailsPage page = CreateDetailsPage(item.ParentId);

            Application.Current.GoToDetails(page);
            Application.Current.IsBusy = false;
        }

        /// <summary>
        /// Removes the item from the active list first, so a details page built in response no
        /// longer offers Cancel. Status 0 asks whether to open the parent's details, status 1 is
        /// silent, and 2 or any other value reports a failure with the title.
        /// </summary>
        public override void NotifyActiveDownloadComplete(SearchResult item, int status)
        {
            bool isBusy = Application.Current.IsBusy;
            Application.Current.IsBusy = true;

            try
            {
                RemoveFromActiveDownloads(item);
                switch (status)
                {
                    case 0: // Complete
                        string questionMessage = String.Format(
                            Resources.DetailActionType_GoToDetails, item.Title);

                        // The buttons are listed No, then Yes, and only an explicit Yes navigates.
                        Microsoft.MediaCenter.DialogResult questionResult = Application.Current.MessageBox(
                            questionMessage, Resources.DetailActionType_DownloadComplete, 5, true,
                            DialogButtons.No, DialogButtons.Yes);

                        if (questionResult == DialogResult.Yes)
                        {
                            Application.Current.BringToForeground();
                            DetailsPage detailsPage = CreateDetailsPage(item.ParentId);
                            Application.Current.GoToDetails(detailsPage);
                        }
                        break;

                    case 1:
                        break;

                    case 2:
                    default:
                        Application.Current.MessageBox(item.Title, Resources.DetailActionType_DownloadFailed);
                        break;
                }
            }
            finally
            {
                Application.Current.IsBusy = isBusy;
            }
        }

        /// <summary>
        /// Searches the root and one child level, the same depth the filter builders offer, so any
        /// genre filter ID maps back to its title. Unknown IDs give null.
        /// </summary>
        private string GetGenreName(int genreId)
        {
            foreach (GenreTreeNode rootNode in Application.Current.GenreTreeView.ChildNodes)
            {
                if (rootNode.ID == genreId)
                {
                    return rootNode.Title;
                }

                if (rootNode.HasChildNodes == true)
                {
                    foreach (GenreTreeNode node in rootNode.ChildNodes)
                    {
                        if (node.ID == genreId)
                        {
                            return node.Title;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Loads an image from the images folder through a file URI built by concatenation. Any
        /// failure gives null.
        /// </summary>
        private static Image LoadImage(string imageName)
        {
            try
            {
                return new Image("file://" + Application.Current.ImagesDirectory + imageName);
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// Loads an image from the given URI. Any failure gives null.
        /// </summary>
        private static Image LoadImageURL(string imageURL)
        {
            try
            {
                return new Image(imageURL);
            }
            catch (Exception ex)
            {
            }

            return null;
        }
        #endregion
    }
}
