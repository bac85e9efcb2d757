/*
 * One related movie entry: a long id and title, the inQ and recommended flags, star and rating
 * values, and button markup.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonSimilarMovie
    {
        public bool inQ;
        public int starType;
        public bool recommended;
        public long id;
        public string trkid;
        public string title;
        public string btnType;
        public int rateVal;
        public string buttonHtml;
    }
}
