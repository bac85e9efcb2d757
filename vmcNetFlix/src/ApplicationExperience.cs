/*
 * Base class for the application's experiences: it keeps a numeric Id and maintains the shared
 * Application.Current.ActiveDownloads list, matching entries by SearchResult Id so one id appears
 * at most once through these methods. Subclasses supply the menu category update, the content
 * page, search, the download-completion handling and the creation of search results from Movie
 * data.
 */
using Microsoft.MediaCenter.UI;
using Common.Torteno.Utilities.NetFlixAPI;


namespace vmcNetFlix
{
    public abstract class ApplicationExperience : ModelItem
    {
        /// <summary>
        /// Public field backing Id, so it can also be written directly.
        /// </summary>
        public int id;

        public int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        /// <summary>
        /// Linear scan by Id; if the list holds ids 5 and 7, adding an item with Id 7 leaves it
        /// unchanged.
        /// </summary>
        public void AddToActiveDownloads(SearchResult item)
        {
            // Check if already in active downloads
            bool bFound = false;

            foreach (SearchResult result in Application.Current.ActiveDownloads)
            {
                if (result.Id == item.Id)
                {
                    bFound = true;
                    break;
                }
            }

            if (bFound == false)
            {
                Application.Current.ActiveDownloads.Add(item);
            }
        }


        public void RemoveFromActiveDownloads(SearchResult item)
        {
            // Find this already in active downloads
            foreach (SearchResult result in Application.Current.ActiveDownloads)
            {
                if (result.Id == item.Id)
                {
                    // Removes the stored entry that matches by Id, not necessarily the passed
                    // instance; the loop ends right after, so enumeration does not continue over
                    // the changed list.
                    Application.Current.ActiveDownloads.Remove(result);
                    break;
                }
            }
        }

        public abstract void      UpdateMenuCategory(MenuCategory category);
        public abstract ContentPage CreateContentPage();
        public abstract bool      AllowSearch();
        public abstract bool      Search(string     value, NetFlixSession.MovieProcessCallback searchCallback, object context);
        public abstract void      NotifyActiveDownloadComplete(SearchResult item, int status);
        public abstract SearchResult CreateSearchResult(Movie movieData);
        public abstract SearchResult CreateSearchResult(Movie movieData, long parentID);
    }
}
