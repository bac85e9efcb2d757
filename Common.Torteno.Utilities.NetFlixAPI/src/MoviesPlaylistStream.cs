namespace Common.Torteno.Utilities.NetFlixAPI
{
    /// <summary>
    /// One stream of a title; BitRate and RequiredBandwidth are in kbit/s.
    /// </summary>
    public class MoviesPlaylistStream
    {
        public MoviesPlaylistStream(string url, int bitRate, long downloadId, int requiredBandwidth)
        {
            Url = url;
            BitRate = bitRate;
            DownloadId = downloadId;
            RequiredBandwidth = requiredBandwidth;
        }

        public string Url { get; private set; }
        public int BitRate { get; private set; }
        public long DownloadId { get; private set; }
        public int RequiredBandwidth { get; private set; }

        /// <summary>
        /// Seconds the player waits for the stream to buffer before playing.
        /// </summary>
        public int DelayBeforePlay
        {
            get { return 8; }
        }

        /// <summary>
        /// The agent the stream server expects from the player.
        /// </summary>
        public string UserAgent
        {
            get { return "WmpHostInternetConnection"; }
        }
    }
}
