using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

using Common.Torteno.Utilities;
using Common.Newtonsoft.Json;

namespace Common.Torteno.Utilities.NetFlixAPI
{
    /// <summary>
    /// Signs a member in on construction and keeps the session cookies for every later request;
    /// genre, queue and cache state is static, so all instances share it.
    /// </summary>
    public class NetFlixSession : IDisposable
    {
        /// <summary>
        /// Shared by every session, keyed by the long movie id; entries are replaced on re-add,
        /// never expired.
        /// </summary>
        static Hashtable movieCache       = null;
        static Hashtable playlistsCache   = null;
        static List<Genre> genreList = null;
        static List<long> movieQueueList = null;
        /// <summary>
        /// Starts dirty so the first read of MovieQueueList fetches the feed; add, reorder and
        /// delete set it again.
        /// </summary>
        static bool movieQueueDirty = true;
        static List<long> instantQueueList = null;
        static bool instantQueueDirty = true;

        protected CookieCollection cookies;
        protected string rssID = "";

        // callback type
        public delegate bool MovieProcessCallback(object context, Movie movieData);

        //
        // IDisposable
        //
        public void Dispose()
        {
            // Sends a logout request with this session's cookies; a failed request is not caught
            // here.
            LogOff();
        }

        //
        // Login
        //
        public NetFlixSession(string email, string password, bool rememberme)
        {
            // Initialize POST Parameters
            Dictionary<string, string> netFlixPostParameters = new Dictionary<string, string>();

            // The cookies field is always null at this point in a new instance, so the collection
            // is always built with the persistent cookie.
            if (cookies == null)
            {
                cookies = new CookieCollection();

                // persistent
                Cookie persistentCookie = new Cookie();
                persistentCookie.Domain = ".netflix.com";
                persistentCookie.Path = "/";
                persistentCookie.Name = "NetflixCookies";
                persistentCookie.Value = "persistent";
                cookies.Add(persistentCookie);
            }

            // Check for any scheduled maintenance
            string result = null;
            try
            {
                // This probe sends no cookies; any exception or a null body is reported as an
                // unknown access error below.
                result = WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com");
            }
            catch (Exception)
            {
                result = null;
            }

            if (result == null)
            {
                //<B>503 - Service Unavailable<BR>
                throw new ArgumentException("Unknown Error Accessing Website");
            }

            // Maintenance and outage pages are detected by plain text in the lowered home page, so
            // wording changes on the site stop these checks from firing.
            if (result.ToLower().Contains("scheduled maintenance"))
            {
                //<B>503 - Service Unavailable<BR>
                throw new ArgumentException("Scheduled Maintenance on the Netflix server");
            }

            if (result.ToLower().Contains("temporarily unavailable"))
            {
                //<B>503 - Service Unavailable<BR>
                throw new ArgumentException("The Netflix web site is temporarily unavailable");
            }

            // make a meaningless request to get an ID from the server
            WebRequestUtilities.MakeHttpGetRequestTextOnly("https://www.netflix.com/Login", cookies);

            // Setup POST Parameters
            netFlixPostParameters.Add("email", email);
            // The form field names and the fixed button text must match what the login form posts.
            netFlixPostParameters.Add("password1", password);
            netFlixPostParameters.Add("movieid", "");
            netFlixPostParameters.Add("trkid", "");
            netFlixPostParameters.Add("SubmitButton", "Click Here to Continue");

            // add RememberMe from profile prefs
            netFlixPostParameters.Add("RememberMe", rememberme ? "True" : "False");
            netFlixPostParameters.Add("nextpage", "http://www.netflix.com/");

            // Continue Login and get return results
            result = WebRequestUtilities.MakeHttpPostRequestTextOnly("https://www.netflix.com/Login", netFlixPostParameters, cookies);

            // check for login success
            result = WebRequestUtilities.MakeHttpGetRequestTextOnly("https://www.netflix.com/MemberHome", cookies);
            // Success is judged only by the account link appearing on the member home page; any
            // other page means the login failed.
            if (!result.Contains("<a href=\"https://www.netflix.com/YourAccount"))
            {
                throw new LoginFailedException(email);
            }

            // download rss page, get rssID
            result = WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/RSSFeeds", cookies);
            // If the RSS page has no queue link, the group value is empty and every per-member
            // feed URL below ends in "id=" with no value.
            rssID = Regex.Match(result, @"""http://rss\.netflix\.com/QueueRSS\?id=(?<rssID>.+?)""").Groups["rssID"].Value;

            // preload genres since it's called frequenlty and is not likely to change
            try
            {
                // Each preload swallows failures and falls back to an empty list, so a session can
                // be built even when these pages fail; the empty genre list then sticks because
                // GenreList only loads when the field is null.
                genreList = GenreList;
            }
            catch (Exception)
            {
                genreList = new List<Genre>();                
            }

            // preload the queue for performance
            // yes, yes, this is a little lazy, but it's a small number of calls for large perfomance gains
            try
            {
                // The lists are shared by every session, so a new member's queue is marked dirty
                // first; reading MovieQueueList then fetches the feed and clears the flag.
                movieQueueDirty = true;
                movieQueueList = MovieQueueList;
            }
            catch (Exception)
            {
                movieQueueList = new List<long>();
            }

            // preload the instant queue for performance
            // yes, yes, this is a little lazy, but it's a small number of calls for large perfomance gains
            try
            {
                instantQueueDirty = true;
                instantQueueList = InstantQueueList;
            }
            catch (Exception)
            {
                instantQueueList = new List<long>();
            }
        }


        //
        //  Properties
        //
        public Hashtable MovieCache
        {
            get
            {
                if (movieCache == null)
                {
                    movieCache = new Hashtable();
                }

                return movieCache;
            }

        }

        public Hashtable PlaylistsCache
        {
            get
            {
                if (playlistsCache == null)
                {
                    playlistsCache = new Hashtable();
                }

                return playlistsCache;
            }

        }

        //
        // GenreList
        //
        public List<Genre> GenreList
        {
            get
            {
                if (genreList == null)
                {
                    genreList = GetGenres();
                }

                return genreList;
            }

        }

        //
        // MovieQueueList
        //
        public List<long> MovieQueueList
        {
            get
            {
                // Refetches the whole feed whenever any queue change has marked it dirty since the
                // last read.
                if (movieQueueList == null || movieQueueDirty == true)
                {
                    movieQueueList = GetQueueList();
                    movieQueueDirty = false;
                }

                return movieQueueList;
            }

        }

        //
        // InstantQueueList
        //
        public List<long> InstantQueueList
        {
            get
            {
                if (instantQueueList == null || instantQueueDirty == true)
                {
                    instantQueueList = GetInstantQueueList();
                    instantQueueDirty = false;
                }

                return instantQueueList;
            }

        }


        //
        //  Queue Operations
        //

        public List<long> GetQueueList()
        {
            // The optional "digits- " prefix lets numbered queue titles match; any non-empty title
            // keeps the item.
            return GetMovieIDsFromRss("http://rss.netflix.com/QueueRSS?id=" + rssID, @"(\d+\- )?(?<title>.+)");
        }

        public List<long> GetInstantQueueList()
        {
            return GetMovieIDsFromRss("http://rss.netflix.com/QueueEDRSS?id=" + rssID, @"(\d+\- )?(?<title>.+)");
        }

        public void GetQueue(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/QueueRSS?id=" + rssID, callback, context);
        }

        public void GetInstantQueue(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/QueueEDRSS?id=" + rssID, callback, context);
        }

        public void GetMoviesAtHome(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/AtHomeRSS?id=" + rssID, callback, context);
        }

        public void GetRecommendations(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/RecommendationsRSS?id=" + rssID, callback, context);
        }

        public void GetRecentlyShippedMovies(MovieProcessCallback callback, object context)
        {
            // Shipped and received entries share one tracking feed and are told apart only by the
            // title prefix.
            GetMoviesFromRss("http://rss.netflix.com/TrackingRSS?id=" + rssID, "^Shipped: (?<title>.+)", callback, context);
        }


        public void GetRecentlyReceivedMovies(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/TrackingRSS?id=" + rssID, "^Received: (?<title>.+)", callback, context);
        }

        public void GetNewReleases(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/NewReleasesRSS", callback, context);
        }

        public void GetTop100(MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/Top100RSS", callback, context);
        }

        public void GetTop25(int gid, MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss("http://rss.netflix.com/Top25RSS?gid=" + gid.ToString(), callback, context);
        }

        // Common information for any type of Movie
        public Movie GetMovie(long movieID)
        {
            // A cached entry is returned as is, with no refresh; ClearMovieCache forces a refetch.
            if (MovieCache.ContainsKey(movieID))
            {
                return (Movie)(MovieCache[movieID]);
            }

            Movie searchResult = null;
            try
            {
                JsonMovieDetails structure = GetJsonDetails(movieID);

                // Determine if the movieID was found to be a parent title
                long structureMovieId = Convert.ToInt64(structure.id);

                // if the ids don't match, it wasn't a parentID
                if (movieID != structureMovieId)
                {
                    // retrieve if any playlists are associated to this movieID                    
                    MoviePlaylist[] playlists = GetMoviePlayLists(structureMovieId, false);
                    // When the asked id is one of the parent's playlist entries, the structure is
                    // rewritten as that child: the parent id is kept, the id becomes the asked one
                    // and the entry title is appended, e.g. "Show" and "Episode 2" give "Show,
                    // Episode 2".
                    if (playlists != null)
                    {
                        foreach(MoviePlaylist playlist in playlists)
                        {
                            if (movieID == playlist.ID)
                            {
                                structure.parentID = structure.id;
                                structure.id = movieID.ToString();

                                // technically a hack...but if the playlist wasn't in the standard parent it'll have it unappended
                                structure.title = structure.title + ", " + playlist.Title;
                                break;
                            }

                        }
                    }
                }

                // construct based on type
                searchResult = new Movie(structure);
            }
            catch (Exception)
            {
                // On any failure null is returned and nothing is cached, so the next call retries
                // the request.
                searchResult = null;
            }

            // always return something
            return AddMovieToCache(searchResult);
        }


        // Find Movies
        //

        // get a movie preview URL, useful for getting an event program id
        public string GetMoviePreview(long movieID)
        {
            string previewURL = null;
            try
            {
                // Retrieve the movie page
                Movie movie = GetMovie(movieID);
                string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(movie.Url, cookies);

                // Pull the preview URL
                Match m = Regex.Match(result, @"bl: \""(?<previewURL>.+?)\""");
                // When the pattern is absent the group value is an empty string rather than null.
                previewURL = m.Groups["previewURL"].Value;
            }
            catch (Exception)
            {
                previewURL = null;
            }

            // always returns something
            return previewURL;
        }

        // get a list of streams blocked into the various playlist
        public MoviesPlaylistStream[] GetMovieStreams(long movieID)
        {
            MoviesPlaylistStream[] streams = null;
            try
            {
                // request the movie from netflix
                string result = WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/WiPlayer?movieid=" + movieID.ToString(), cookies);

                string searchArea = "var WNPlaylistMovies = ";
                int pos = result.IndexOf(searchArea);
                // Uses pos > 0, so a marker at the very start of the page counts as not found.
                if(pos > 0)
                {
                    pos += searchArea.Length;
                    int endingPos = result.IndexOf('\n', pos);
                    // The minus one drops the last character before the newline, which must be the
                    // trailing character of the JavaScript assignment for the JSON to parse.
                    string blockOfData = result.Substring(pos, endingPos - pos - 1);

                    // convert the data into a class
                    NetflixJsonWatchNowMovieList watchNow = (NetflixJsonWatchNowMovieList)JavaScriptConvert.DeserializeObject(blockOfData, typeof(NetflixJsonWatchNowMovieList));

                    // check that the id we're after is this movie
                    foreach (NetflixJsonWatchNowMovie netFlixMovie in watchNow.movies)
                    {
                        // Matches either the entry's own id or its parent id, so asking for a
                        // parent returns the first child's streams.
                        if (Convert.ToInt64(netFlixMovie.id) == movieID || Convert.ToInt64(netFlixMovie.parentid) == movieID)
                        { 
                            // found the movie...now properly construct the return array
                            if(netFlixMovie.streams.Length > 0)
                            {
                                // construct the stream information
                                streams = new MoviesPlaylistStream[netFlixMovie.streams.Length];
                                int counter = 0;
                                foreach(NetflixJsonWatchNowStream stream in netFlixMovie.streams)
                                {
                                    streams[counter] = new MoviesPlaylistStream(stream.url, stream.bitrate, stream.dlid, stream.requiredBandwidth);
                                    counter++;
                                }
                            } // if there were streams

                            // done processing
                            break;

                        } // if the id matched
                    } // foreach of the movies
                }
            }
            catch (Exception)
            {
                streams = null;
            }

            // finished, return
            return streams;
        }

        // get a movie order into its individual playlist components
        public MoviePlaylist[] GetMoviePlayLists(long movieID)
        {
            return GetMoviePlayLists(movieID, false);
        }

        // get a playlist, and refresh the cache if requested
        public MoviePlaylist[] GetMoviePlayLists(long movieID, bool refresh)
        {
            // Without refresh a cached array is returned; a null result is never cached, so
            // failures are retried each call.
            if(!refresh)
            {
                if(PlaylistsCache.ContainsKey(movieID))
                {
                    return (MoviePlaylist[])PlaylistsCache[movieID];
                }
            }

            MoviePlaylist[] playlists = null;
            try
            {
                // request the movie from netflix
                string result = WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/WiMovie/" + movieID.ToString(), cookies);

                // case 1: the movieID is the parent, it is
                Regex parentDiscovery = new Regex(@"class=""movie seriesMember seriesMemberShowLength""[ ]*>[^/]*<[^/]*http://www.netflix.com/WiPlayer[?]movieid=(?<movieid>[0-9]*).*\n.*Length:[<]/span[>][ ]*(?<length>[0-9]*).*\n.*class=""title""[ ]*>(?<title>[^<]*)");

                // case 2: the movieID is the playlist
                Regex playlistDiscovery = new Regex(@"class=""title""[ ]*>\n[ ]*(?<title>[^<]*)[ ]*<[^&]*http://www.netflix.com/WiMovie/(.+?)/(?<movieid>\d+)");

                // capture the parent result
                MatchCollection matchCollection = parentDiscovery.Matches(result);
                // Only the first pattern captures a length; when it finds nothing the second
                // pattern runs and every length is 0.
                bool childFound = true;

                // works for a playlist as well
                if(matchCollection.Count == 0)
                {
                    matchCollection = playlistDiscovery.Matches(result);
                    childFound = false;
                }

                // figure out what kind of result we're working with
                if (matchCollection.Count > 0)
                {
                    playlists = new MoviePlaylist[matchCollection.Count];
                    int counter = 0;

                    foreach(Match match in matchCollection)
                    {
                        // get the values
                        string title = match.Groups["title"].Value;
                        long id = Convert.ToInt64(match.Groups["movieid"].Value);
                        int length = childFound == true ? (int)Convert.ToInt64(match.Groups["length"].Value) : 0;
                        // The URL is always empty here.
                        string url = "";

                        // construct the key
                        playlists[counter] = new MoviePlaylist(id, title, length, url);
                        counter++;
                    }//foreach
                }

            }// try
            catch (Exception)
            {
                playlists = null;
            }

            // finished, cache any result found
            return AddPlaylistsToCache(movieID, playlists);
        }// GetMoviePlayList



        // get the first playlist of a movie
        public MoviePlaylist GetMoviePlayList(long movieID)
        {
            MoviePlaylist playlist = null;
            try
            {
                MoviePlaylist[] playlists = GetMoviePlayLists(movieID);
                // Returns null on no playlists, an empty result or any failure.
                if (playlists != null && playlists.Length > 0)
                {
                    playlist = playlists[0];
                }
            }
            catch(Exception)
            {
                playlist = null;
            }

            return playlist;
        }// GetMoviePlayList


        // backup search, finds movies that can be played directly from a search results page
        public void FindMovies(string searchTerms, string urlBase, string urlFormat, MovieProcessCallback callback, object context)
        {
            // initialize temporary search results
            Dictionary<long, Movie> movieResults = new Dictionary<long, Movie>();

            // multi-page search
            bool nextExists = false;
            int pageStart = 0;
            // urlFormat gets the zero-based item offset, stepped by 10 per page, e.g. 0, 10, 20.
            string searchURL = urlBase + string.Format(urlFormat, pageStart);

            do
            {
                // make the request
                string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL, cookies);
                if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                {
                    throw new ArgumentException("WatchNow Service Temporarily Unavailable");
                }

                // process the movies on the current list
                MatchCollection movieMatches = Regex.Matches(result, @"<a href=""http://www.netflix.com/Movie/(.+?)/(?<movieID>\d+)");
                foreach (Match foundMovie in movieMatches)
                {
                    long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                    // we have it, no additonal processing
                    if (!movieResults.ContainsKey(foundMovieID))
                    {
                        // create a movie, processing and pushing any events
                        Movie movie = GetMovie(foundMovieID);
                        // A callback that returns false stops the whole search at once, including
                        // any later pages.
                        if (callback != null && callback(context, movie) == false)
                        {
                            // cancel requested, no more processing
                            return;
                        }
                        movieResults.Add(foundMovieID, movie);
                    }
                }

                // move to the next page
                pageStart += 10;
                string nextPageAction = string.Format(urlFormat, pageStart);
                // Paging continues only while the current page contains the next page's formatted
                // link, so a format that never appears in the page gives a single page.
                nextExists = result.Contains(nextPageAction);

                // setup for next search
                searchURL = urlBase + string.Format(urlFormat, pageStart);
            }
            while (nextExists == true);
        }//FindMovies

        // backup search, finds movies that can be played directly from a search results page
        public void FindMoviesUsingURL(string urlFormat, string sort, bool page, MovieProcessCallback callback, object context)
        {
            // initialize temporary search results
            Dictionary<long, Movie> movieResults = new Dictionary<long, Movie>();
            if (page)
            {
                // multi-page search
                bool nextExists = false;
                // Pages here are counted from 1, and the sort suffix is appended to every request.
                int pageCounter = 1;
                string searchURL = string.Format(urlFormat, pageCounter);

                do
                {
                    // make the request
                    string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL + sort, cookies);
                    if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                    {
                        throw new ArgumentException("Browse DVD Service Temporarily Unavailable");
                    }

                    // process the movies on the current list
                    MatchCollection movieMatches = Regex.Matches(result, @"<a href=""http://www.netflix.com/Movie/(.+?)/(?<movieID>\d+)");
                    foreach (Match foundMovie in movieMatches)
                    {
                        long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                        // we have it, no additonal processing
                        if (!movieResults.ContainsKey(foundMovieID))
                        {
                            // create a movie, processing and pushing any events
                            Movie movie = GetMovie(foundMovieID);
                            if (callback != null && callback(context, movie) == false)
                            {
                                // cancel requested, no more processing
                                return;
                            }
                            movieResults.Add(foundMovieID, movie);
                        }
                    }

                    // move to the next page
                    pageCounter++;
                    string nextPageAction = string.Format(urlFormat, pageCounter);
                    nextExists = result.Contains(nextPageAction);

                    // setup for next search
                    searchURL = string.Format(urlFormat, pageCounter);
                }
                while (nextExists == true);
            }
            else
            {
                // single-page search
                string searchURL = urlFormat;
                {
                    // make the request
                    string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL, cookies);
                    if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                    {
                        throw new ArgumentException("Browse DVD Service Temporarily Unavailable");
                    }

                    // process the movies on the current list
                    MatchCollection movieMatches = Regex.Matches(result, @"<a href=""http://www.netflix.com/Movie/(.+?)/(?<movieID>\d+)");
                    foreach (Match foundMovie in movieMatches)
                    {
                        long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                        // we have it, no additonal processing
                        if (!movieResults.ContainsKey(foundMovieID))
                        {
                            // create a movie, processing and pushing any events
                            Movie movie = GetMovie(foundMovieID);
                            if (callback != null && callback(context, movie) == false)
                            {
                                // cancel requested, no more processing
                                return;
                            }
                            movieResults.Add(foundMovieID, movie);
                        }
                    }
                }
            }
        }//FindMoviesUsingUrl


        // Find Watchable Movies (this allows movies lacking subtitles -- such as British movies to be watched)
        public void FindWatchableMovies(string searchTerms, string urlBase, string urlFormat, MovieProcessCallback callback, object context)
        {
            // initialize temporary search results
            Dictionary<long, Movie> movieResults = new Dictionary<long, Movie>();

            // multi-page search
            bool nextExists = false;
            int pageStart = 0;
            string searchURL = urlBase + string.Format(urlFormat, pageStart);

            do
            {
                // make the request
                string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL, cookies);
                if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                {
                    throw new ArgumentException("WatchNow Service Temporarily Unavailable");
                }

                // process the movies on the current list
                MatchCollection movieMatches = Regex.Matches(result, @"<a href=""http://www.netflix.com/WiMovie/(.+?)/(?<movieID>\d+)");
                foreach (Match foundMovie in movieMatches)
                {
                    long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                    // we have it, no additonal processing
                    if (!movieResults.ContainsKey(foundMovieID))
                    {
                        // create a movie, processing and pushing any events
                        Movie movie = GetMovie(foundMovieID);
                        if (callback != null && callback(context, movie) == false)
                        {
                            // cancel requested, no more processing
                            return;
                        }
                        movieResults.Add(foundMovieID, movie);
                    }
                }

                // move to the next page
                pageStart += 10;
                string nextPageAction = string.Format(urlFormat, pageStart);
                nextExists = result.Contains(nextPageAction);

                // setup for next search
                searchURL = urlBase + string.Format(urlFormat, pageStart);
            }
            while (nextExists == true);
        }//FindWatchableMovies

        // backup search, finds movies that can be played directly from a search results page
        public void FindWatchableMoviesUsingURL(string urlFormat, string sortTags, bool page, MovieProcessCallback callback, object context)
        {
            // initialize temporary search results
            Dictionary<long, Movie> movieResults = new Dictionary<long, Movie>();

            if (page)
            {
                // multi-page search
                bool nextExists = false;
                int pageCounter = 1;
                string searchURL = string.Format(urlFormat, pageCounter);

                do
                {
                    // make the request                
                    string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL + sortTags, cookies);
                    if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                    {
                        throw new ArgumentException("WatchNow Service Temporarily Unavailable");
                    }

                    // process the movies on the current list
                    MatchCollection movieMatches = Regex.Matches(result, @"<a href=""http://www.netflix.com/WiMovie/(.+?)/(?<movieID>\d+)");
                    foreach (Match foundMovie in movieMatches)
                    {
                        long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                        // we have it, no additonal processing
                        if (!movieResults.ContainsKey(foundMovieID))
                        {
                            // create a movie, processing and pushing any events
                            Movie movie = GetMovie(foundMovieID);
                            if (callback != null && callback(context, movie) == false)
                            {
                                // cancel requested, no more processing
                                return;
                            }
                            movieResults.Add(foundMovieID, movie);
                        }
                    }

                    // move to the next page
                    pageCounter++;
                    string nextPageAction = string.Format(urlFormat, pageCounter);
                    nextExists = result.Contains(nextPageAction);

                    // setup for next search
                    searchURL = string.Format(urlFormat, pageCounter);
                }
                while (nextExists == true);
            }
            else
            {
                // standard single-page search
                string searchURL = urlFormat;
                {
                    // make the request
                    string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL, cookies);
                    if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                    {
                        throw new ArgumentException("WatchNow Service Temporarily Unavailable");
                    }

                    // process the movies on the current list
                    MatchCollection movieMatches = Regex.Matches(result, @"<a href=""http://www.netflix.com/WiMovie/(.+?)/(?<movieID>\d+)");
                    foreach (Match foundMovie in movieMatches)
                    {
                        long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                        // we have it, no additonal processing
                        if (!movieResults.ContainsKey(foundMovieID))
                        {
                            // create a movie, processing and pushing any events
                            Movie movie = GetMovie(foundMovieID);
                            if (callback != null && callback(context, movie) == false)
                            {
                                // cancel requested, no more processing
                                return;
                            }
                            movieResults.Add(foundMovieID, movie);
                        }
                    }
                }
            }
        }//FindWatchableMoviesUsingUrl



        // backup search, finds movies that can be played directly from a search results page
        public void FindNewWatchableMovies(string movieList, MovieProcessCallback callback, object context)
        {
            // initialize temporary search results
            Dictionary<long, Movie> movieCollection = new Dictionary<long, Movie>();

            // multi-page search
            bool moreExist = false;
            int pageStart = 0;
            const int PER_PAGE = 10;
            do
            {
                // make the request
                string searchURL = string.Format("http://www.netflix.com/JSON/MovieList/Merch?movieList={0},{1},{2}", movieList, pageStart, PER_PAGE);
                string result = WebRequestUtilities.MakeHttpGetRequestTextOnly(searchURL, cookies);
                if (result != null && result.ToLower().Contains("service is temporarily unavailable"))
                {
                    throw new ArgumentException("WatchNow Service Temporarily Unavailable");
                }

                int matchCount = 0;

                // process the movies on the current list
                MatchCollection movieMatches = Regex.Matches(result, @"""id"":""(?<movieID>\d+)""");

                foreach (Match foundMovie in movieMatches)
                {
                    long foundMovieID = Convert.ToInt64(foundMovie.Groups["movieID"].Value);

                    // we have it, no additonal processing
                    if (!movieCollection.ContainsKey(foundMovieID))
                    {
                        // create a movie, processing  and pushing any events
                        Movie movie = GetMovie(foundMovieID);
                        if (callback != null && callback(context, movie) == false)
                        {
                            // cancel requested, no more processing
                            return;
                        }
                        movieCollection.Add(foundMovieID, movie);
                    }
                    // Counts every id match, duplicates included, so that a full page is
                    // recognised.
                    ++matchCount;
                }

                pageStart += PER_PAGE;

                // setup for next search
                moreExist = (matchCount == PER_PAGE);

            }
            while (moreExist == true);
        }
        

        // get all the genres are available
        public List<Genre> GetGenres()
        {
            string result = WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/AllGenres", cookies);

            List<Genre> genreList = new List<Genre>();

            // process the movies on the current list
            MatchCollection genreMatches = Regex.Matches(result, @"<a href='http://www.netflix.com/(Sub)*Genre/(?<genreIDText>.+?)/(?<genreID>\d+)(/(?<subGenreIDText>.+?)/(?<subGenreID>\d+)(\?gpgid=(?<parentGenreID>\d+)*)*)*'>(?<genreName>.+?)</a>");
            foreach (Match foundGenre in genreMatches)
            {
                // check if this is a subgenre
                if (foundGenre.Groups["parentGenreID"].Success && foundGenre.Groups["subGenreID"].Success && foundGenre.Groups["subGenreIDText"].Success)
                {
                    // children
                    genreList.Add(
                        new Genre(
                            Convert.ToInt32(foundGenre.Groups["subGenreID"].Value),
                            foundGenre.Groups["subGenreIDText"].Value,
                            Convert.ToInt32(foundGenre.Groups["genreID"].Value),
                            foundGenre.Groups["genreIDText"].Value,
                            foundGenre.Groups["genreName"].Value)
                    );
                }
                else
                    if (foundGenre.Groups["subGenreID"].Success && foundGenre.Groups["subGenreIDText"].Success)
                    {
                        // parent has child
                        genreList.Add(
                            new Genre(
                                Convert.ToInt32(foundGenre.Groups["subGenreID"].Value),
                                foundGenre.Groups["subGenreIDText"].Value,
                                Convert.ToInt32(foundGenre.Groups["genreID"].Value),
                                foundGenre.Groups["genreIDText"].Value,
                                foundGenre.Groups["genreName"].Value)
                        );
                    }
                    else
                    {
                        // parent no has no child
                        genreList.Add(new Genre(Convert.ToInt32(foundGenre.Groups["genreID"].Value), foundGenre.Groups["genreIDText"].Value, foundGenre.Groups["genreName"].Value));
                    }
            }

            return genreList;
        }


        // add a movie to the queue.
        public void AddToQueue(long movieID)
        {
            // The bet and ftype values pick the disc queue; the instant variant below uses elec
            // and ED.
            WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/AddToQueue?movieid=" + movieID.ToString() + "&bet=disc&ftype=DD&bec=wi", cookies);
            movieQueueDirty = true;            
        }

        public void AddToInstantQueue(long movieID)
        {
            WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/AddToQueue?movieid=" + movieID.ToString() + "&bet=elec&ftype=ED&bec=wi", cookies);
            instantQueueDirty = true;
        }


        // change the position of the movie in the queue
        public void ReorderQueue(long movieID, int newPosition)
        {
            JsonQueueReorderResponse jsonResponse = (JsonQueueReorderResponse)WebRequestUtilities.MakeJsonGetRequest("http://www.netflix.com/QueueReorder?movieid=" + movieID.ToString() + "&pos=" + newPosition.ToString(), typeof(JsonQueueReorderResponse), cookies);
            // The queue is marked dirty before the result check, so a failed reorder still forces
            // a refetch.
            movieQueueDirty = true;
            if (!jsonResponse.result)
            {
                throw new QueueException("Unable to reorder the queue.");
            }
        }

        // delete a movie from the queue
        public void DeleteFromQueue(long movieID)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();

            // required parameters
            options.Add("updateQueueBtn", "updateQueueBtn");
            options.Add("ftype", "DD");

            // id of the movie to delete
            options.Add("R" + movieID.ToString(), "on");

            WebRequestUtilities.MakeHttpPostRequestTextOnly("http://www.netflix.com/Queue?inqt=DISC", options, cookies);
            movieQueueDirty = true;            
        }

        public void DeleteFromInstantQueue(long movieID)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();

            // required parameters
            options.Add("updateQueueBtn", "updateQueueBtn");
            options.Add("ftype", "ED");

            // id of the instant movie to delete
            options.Add("R" + movieID.ToString(), "on");

            WebRequestUtilities.MakeHttpPostRequestTextOnly("http://www.netflix.com/Queue?inqt=ELECTRONIC", options, cookies);
            instantQueueDirty = true;
        }


        //
        //  JavaScript Queries
        //
        // Returns JSON Data
        //

        // Common information for any type of Movie
        public JsonMovieDetails GetJsonDetails(long movieID)
        {
            return (JsonMovieDetails) WebRequestUtilities.MakeJsonGetRequest("http://www.netflix.com/JSON/BobData?linkCtr=BOX&movieid=" + movieID.ToString(), typeof(JsonMovieDetails), cookies);
        }


        //
        //  Private/Protected
        //

        // get the movies found in the rss result by using a generic regex to synthesize the individual movies
        protected void GetMoviesFromRss(string rssURL, MovieProcessCallback callback, object context)
        {
            GetMoviesFromRss(rssURL, @"(\d+\- )?(?<title>.+)", callback, context);
        }

        // get the movies found in the rss result by using the supplied regex to synthesize the individual movies
        protected void GetMoviesFromRss(string rssURL, string matchRegex, MovieProcessCallback callback, object context)
        {
            // get the movies rss from Netflix
            string rssResult = WebRequestUtilities.MakeHttpGetRequestTextOnly(rssURL, cookies);

            // build an xml document style
            XmlDocument xdoc = new XmlDocument();
            // A null resolver stops external DTDs or entities from being fetched while loading the
            // feed.
            xdoc.XmlResolver = null;

            // Add the list of movies to a dictionary, using a dictionary
            // makes sure that we don't get any duplicate movies back
            Dictionary<long, Movie> movies = new Dictionary<long, Movie>();

            try
            {
                // load the rss into an xml document to make updating it easy
                xdoc.LoadXml(rssResult);

                XmlNodeList movieNodes = xdoc.SelectNodes("/rss/channel/item");

                // iterate though each node in the list to find movies
                foreach (XmlNode node in movieNodes)
                {
                    // get the title node
                    string title = Regex.Match(node.SelectSingleNode("title").InnerText, matchRegex).Groups["title"].Value;

                    // regex based filter
                    if (!string.IsNullOrEmpty(title))
                    {
                        // build the full movie with deail object
                        try
                        {
                            // Items whose link does not match give an empty id, which throws and
                            // is skipped by the inner catch.
                            long id = Convert.ToInt64(Regex.Match(node.SelectSingleNode("link").InnerText, @"http://www.netflix.com/Movie/.+?/(?<id>\d+)").Groups["id"].Value);
                            if (!movies.ContainsKey(id))
                            {
                                Movie movie = GetMovie(id);
                                // A false from the callback stops processing of the remaining
                                // items.
                                if (callback != null && callback(context, movie) == false)
                                {
                                    return;
                                }
                                movies.Add(id, movie);
                            }
                        }
                        catch
                        {
                        }

                    }
                }
            }
            catch
            {
                // any resulting error will break the calling code
                // being a little lazy, just quietly return. ;-)
            }
        }

        // get the movies found in the rss result by using a generic regex to synthesize the individual movies
        protected List<long> GetMovieIDsFromRss(string rssURL, string matchRegex)
        {
            // get the movies rss from Netflix
            string rssResult = WebRequestUtilities.MakeHttpGetRequestTextOnly(rssURL, cookies);

            // build an xml document style
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;

            // Add the list of movies to a list, checking for duplicates
            // makes sure that we don't get any duplicate movies back
            List<long> movies = new List<long>();

            try
            {
                // load the rss into an xml document to make updating it easy
                xdoc.LoadXml(rssResult);

                XmlNodeList movieNodes = xdoc.SelectNodes("/rss/channel/item");

                // iterate though each node in the list to find movies
                foreach (XmlNode node in movieNodes)
                {
                    // get the title node
                    string title = Regex.Match(node.SelectSingleNode("title").InnerText, matchRegex).Groups["title"].Value;

                    // regex based filter
                    if (!string.IsNullOrEmpty(title))
                    {
                        try
                        {
                            long id = Convert.ToInt64(Regex.Match(node.SelectSingleNode("link").InnerText, @"http://www.netflix.com/Movie/.+?/(?<id>\d+)").Groups["id"].Value);
                            // List.Contains is a linear scan, which is fine for queue-sized feeds.
                            if (!movies.Contains(id))
                            {
                                movies.Add(id);
                            }
                        }
                        catch
                        {
                        }

                    }
                }
            }
            catch
            {
                // An unreadable feed is passed on, so it is not taken for an empty queue.
                throw;
            }

            // Returns an empty list, never null, when the feed has no items.
            return movies;
            
        }


        public Movie AddMovieToCache(Movie movie)
        {
            // A null movie is passed through without being cached.
            if (movie != null)
            {
                if (!MovieCache.ContainsKey(movie.ID))
                {
                    MovieCache.Add(movie.ID, movie);
                }
                else
                {
                    MovieCache[movie.ID] = movie;
                }
            }

            return movie;
        }

        public void ClearMovieCache()
        {
            MovieCache.Clear();
        }

        public MoviePlaylist[] AddPlaylistsToCache(long movieid, MoviePlaylist[] playlists)
        {
            if (playlists != null)
            {
                if (!PlaylistsCache.ContainsKey(movieid))
                {
                    PlaylistsCache.Add(movieid, playlists);
                }
                else
                {
                    PlaylistsCache[movieid] = playlists;
                }
            }

            return playlists;
        }

        public void ClearPlaylistCache()
        {
            PlaylistsCache.Clear();
        }


        //
        // Exposed API for invoking the logoff request
        //
        public void LogOff()
        {
            WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/LogoutPage", cookies);
        }
    }
}
