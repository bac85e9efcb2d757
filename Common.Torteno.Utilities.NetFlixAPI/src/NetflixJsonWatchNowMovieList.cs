namespace Common.Torteno.Utilities.NetFlixAPI
{
    /// <summary>
    /// Shape of the JSON assigned to WNPlaylistMovies on the player page; field names must match
    /// the JSON keys.
    /// </summary>
    public struct NetflixJsonWatchNowMovieList
    {
        public NetflixJsonWatchNowMovie[] movies;
    }

    public struct NetflixJsonWatchNowMovie
    {
        public string id;
        public string parentid;
        public NetflixJsonWatchNowStream[] streams;
    }

    public struct NetflixJsonWatchNowStream
    {
        public string url;
        public int bitrate;
        public long dlid;
        public int requiredBandwidth;
    }
}
