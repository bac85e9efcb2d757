// Stand-in data model of the movie-rental website (see SiteServer): what site.json holds.
using System.Collections.Generic;

namespace NetflixSite
{
    public class SiteData
    {
        /// <summary>
        /// Text shown on the home page, e.g. a "scheduled maintenance" or "temporarily unavailable"
        /// notice; empty when the site is up.
        /// </summary>
        public string Notice = "";
        public int PageSize = 10;
        public int StreamSize = 100000;
        public SiteAccount Account = new SiteAccount();
        public List<SiteGenre> Genres = new List<SiteGenre>();
        public List<SiteTitle> Titles = new List<SiteTitle>();
        public List<long> Queue = new List<long>();
        public List<long> InstantQueue = new List<long>();
        public List<long> AtHome = new List<long>();
        public List<long> Recommendations = new List<long>();
        public List<long> Shipped = new List<long>();
        public List<long> Received = new List<long>();
        public Dictionary<string, List<long>> Lists = new Dictionary<string, List<long>>();
    }

    public class SiteAccount
    {
        public string Email, Password, RssId;
    }

    public class SiteGenre
    {
        public int Id, Parent;
        public string Text, Name;
    }

    public class SiteTitle
    {
        public long Id;
        public string Title, Mpaa, Len, Genre, Synopsis, Average;
        public int Year;
        public bool Instant, Dvd, Preview;
        public string[] Starring = new string[0];
        public SiteStream[] Streams = new SiteStream[0];
        public SiteEpisode[] Episodes = new SiteEpisode[0];
    }

    public class SiteStream
    {
        public int Bitrate, RequiredBandwidth;
    }

    public class SiteEpisode
    {
        public long Id;
        public string Title;
        public int Length;
    }
}
