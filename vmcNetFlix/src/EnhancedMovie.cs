/*
 * Pairs a gallery item with its full API Movie record so both travel together, for example into
 * the movie cache, which indexes entries by the gallery item's ID, title and year.
 */
using Common.Torteno.Utilities.NetFlixAPI;

namespace vmcNetFlix
{
    public class EnhancedMovie
    {
        private Common.Torteno.Utilities.NetFlixAPI.Movie mMovie;
        private DataSetHelpers.GalleryItem mGalleryItem;

        protected EnhancedMovie() { }

        /// <summary>
        /// Leaves Movie null; it can be filled in later through the Movie setter.
        /// </summary>
        public EnhancedMovie(DataSetHelpers.GalleryItem galleryItem)
        {
            this.mGalleryItem = galleryItem;
        }

        public EnhancedMovie(DataSetHelpers.GalleryItem galleryItem, Movie movie)
        {
            this.mMovie = movie;
            this.mGalleryItem = galleryItem;
        }

        public Movie Movie
        {
            get
            {
                return mMovie;
            }
            set
            {
                mMovie = value;
            }
        }

        public DataSetHelpers.GalleryItem GalleryItem
        {
            get
            {
                return mGalleryItem;
            }
            set
            {
                mGalleryItem = value;
            }
        }

    }
}
