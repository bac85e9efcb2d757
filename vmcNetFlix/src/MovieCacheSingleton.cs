/*
 * Process-wide, in-memory store of EnhancedMovie entries indexed three ways: by gallery item ID,
 * by title, and by year with titles sorted inside each year. Add fills all indexes under one lock
 * and marks the cache dirty. A background thread started by the constructor wakes every minute and
 * calls SaveData when the flag is set, which clears it. Reads return either live dictionary views
 * or freshly built lists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Common.Utilities;
using Common.Torteno.Utilities.NetFlixAPI;

namespace vmcNetFlix
{
    public class MovieCacheSingleton : IDisposable
    {
        /// <summary>
        /// Created eagerly by the static initializer, so the first use of the class runs LoadData
        /// and starts the background thread.
        /// </summary>
        private static MovieCacheSingleton INSTANCE = new MovieCacheSingleton();
        private bool mIsDirty = false;

        private SortedDictionary<Int64, EnhancedMovie> mCacheByID = new SortedDictionary<Int64, EnhancedMovie>();
        private SortedDictionary<String, EnhancedMovie> mCacheByTitle = new SortedDictionary<String, EnhancedMovie>();
        private SortedDictionary<Int64, SortedDictionary<String, EnhancedMovie>> mCacheByYear = new SortedDictionary<Int64, SortedDictionary<String, EnhancedMovie>>();

        private Object mLockObject = new Object();
        Thread mThread;

        protected MovieCacheSingleton()
        {
            LoadData();

            mThread = new Thread(new ThreadStart(ThreadMethod));
            mThread.Start();
        }

        /// <summary>
        /// Stops the background loop, which otherwise never ends, and waits for the thread to
        /// finish.
        /// </summary>
        public void Dispose()
        {
            mThread.Abort();
            mThread.Join();
        }

        public void ThreadMethod()
        {
            while (true)
            {
                Thread.Sleep(1000 * 60); //check every minute

                if (IsDirty)
                {
                    lock (mLockObject)
                    {
                        SaveData();
                    }
                }
            }        
        }

        public static MovieCacheSingleton Instance
        {
            get
            {
                return INSTANCE;
            }
        }

        /// <summary>
        /// The setter takes mLockObject. .NET monitors are re-entrant, so setting it from SaveData
        /// or Add, which already hold that lock, does not block.
        /// </summary>
        protected bool IsDirty
        {
            get
            {
                return mIsDirty;
            }
            set
            {
                lock (mLockObject)
                {
                    mIsDirty = value;
                }
            }
        }

        protected void LoadData()
        {
        }

        protected void SaveData()
        {
            lock (mLockObject)
            {
                IsDirty = false;
            }
        }

        public void Add(EnhancedMovie inMovie)
        {
            if (inMovie != null)
            {  
                lock (mLockObject)
                {
                    // Each index keeps the first entry seen for a key. Two movies titled "Heat"
                    // with IDs 1 and 2 both go into the ID index, but only ID 1 is kept in the
                    // title index and, if they share a year, in that year's list.
                    if (!mCacheByID.ContainsKey(inMovie.GalleryItem.ItemId))
                    {
                        mCacheByID.Add(inMovie.GalleryItem.ItemId, inMovie);
                    }

                    if (!mCacheByTitle.ContainsKey(inMovie.GalleryItem.Title))
                    {
                        mCacheByTitle.Add(inMovie.GalleryItem.Title, inMovie);
                    }

                    if (!mCacheByYear.ContainsKey(inMovie.GalleryItem.Year))
                    {
                        mCacheByYear.Add(inMovie.GalleryItem.Year, new SortedDictionary<String,EnhancedMovie>());
                    }

                    SortedDictionary<String, EnhancedMovie> sd = mCacheByYear[inMovie.GalleryItem.Year];
                    if (!sd.ContainsKey(inMovie.GalleryItem.Title))
                    {
                        sd.Add(inMovie.GalleryItem.Title, inMovie);
                    }

                    // Set even when nothing new was inserted, so a repeated Add still triggers the
                    // next SaveData pass.
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Matches by case-sensitive substring of Movie.Title, not the gallery title, and returns
        /// the hits in ascending ID order as a new list.
        /// </summary>
        public ICollection<EnhancedMovie> Search(String keyword)
        {
            var query = from movie in mCacheByID.Values where movie.Movie.Title.Contains(keyword) select movie;
            return new List<EnhancedMovie>(query.ToArray());
        }

        /// <summary>
        /// Returns null when the ID is not cached.
        /// </summary>
        public EnhancedMovie Get(Int64 movieID)
        {
            EnhancedMovie movie = null;
            mCacheByID.TryGetValue(movieID, out movie);
            return movie;
        }

        /// <summary>
        /// The dictionary's live value view in ascending ID order, so it reflects later Adds.
        /// </summary>
        public ICollection<EnhancedMovie> MoviesByID
        {
            get
            {
                return mCacheByID.Values;
            }
        }

        /// <summary>
        /// Flattens years in ascending order and titles ascending within each year: 1995 {Heat,
        /// Babe} and 1994 {Speed} give Speed, Babe, Heat.
        /// </summary>
        public ICollection<EnhancedMovie> MoviesByYear
        {
            get
            {
                ICollection<EnhancedMovie> releaseYearList = new List<EnhancedMovie>();
                foreach (SortedDictionary<String, EnhancedMovie> sd in mCacheByYear.Values)
                {
                    foreach (EnhancedMovie movie in sd.Values)
                    {
                        releaseYearList.Add(movie);
                    }
                }

                return releaseYearList;
            }
        }

        public ICollection<EnhancedMovie> MoviesByTitle
        {
            get
            {
                return mCacheByTitle.Values;
            }
        }

        /// <summary>
        /// Sorted ascending by Stars; OrderBy is stable, so equal ratings stay in ID order.
        /// </summary>
        public ICollection<EnhancedMovie> MoviesByStarRating
        {
            get
            {
                var query = from cache in mCacheByID.Values orderby cache.GalleryItem.Stars select cache;
                return  query.ToList<EnhancedMovie>();
            }
        }
    }
}
