/*
 * Holds a queue-add reply: the added movie, similar titles and link groups.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonAddToQueueResponse
    {
        public JsonSimilarMovie[] similarMovies;
        public JsonConnection[] connections;
        public JsonAddedMovie movieAdded;
    }
}
