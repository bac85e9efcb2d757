namespace Common.Torteno.Utilities.NetFlixAPI
{
    /// <summary>
    /// One entry of a title's playlist, such as an episode; Length is in minutes, 0 when unknown.
    /// </summary>
    public class MoviePlaylist
    {
        public MoviePlaylist(long id, string title, int length, string url)
        {
            ID = id;
            Title = title;
            Length = length;
            Url = url;
        }

        public long ID { get; private set; }
        public string Title { get; private set; }
        public int Length { get; private set; }
        public string Url { get; private set; }
    }
}
