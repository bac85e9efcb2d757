/*
 * Rating values for a movie, with rating, prediction, custName and average all kept as strings.
 */
using Microsoft.MediaCenter.UI;

namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonRatingData
    {
        public string rating;
        public string prediction;
        public string custName;
        public string average;
    }
}
