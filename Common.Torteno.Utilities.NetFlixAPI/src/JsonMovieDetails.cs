/*
 * Filled by GetJsonDetails; GetMovie parses id as long and, when it differs from the requested id,
 * may move it to parentID and extend title.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonMovieDetails
    {
        public string id;
        public string parentID;
        public string title;
        public string mpaa;
        public string year;
        public string len;
        public string synopsis;
        public string genre;
        public JsonPerson[] starring;
        public JsonPerson[] directors;
        public int ratedPredictCount;
        public JsonRatingData starClarityData;        
    }
}
