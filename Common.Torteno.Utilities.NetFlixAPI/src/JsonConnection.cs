/*
 * One group of similar movies with the text and link shown around them.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonConnection
    {
        public JsonSimilarMovie[] bucketMovies;
        public string prelinktext;
        public string link;
        public string postlinktext;
        public string linktext;
    }
}
