/*
 * Plain value record for a movie named in a queue-add reply: a long id and title, a numeric result
 * code, the queue's name and type, and flags for moving to top or removal.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonAddedMovie
    {
        public int mediaType;
        public string fulfillment;
        public long id;
        public bool recommended;
        public string availability;
        public string title;
        public string instruction;
        public string buttonId;
        public int resultCode;
        public string trkid;
        public string entryLocation;
        public string feedback;
        public string media;
        public bool movetop;
        public bool remove;
        public string queueTypeParam;
        public string queueName;
    }
}
