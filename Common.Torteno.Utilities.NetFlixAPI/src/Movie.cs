using System;
using System.Text.RegularExpressions;
using Microsoft.MediaCenter.UI;

namespace Common.Torteno.Utilities.NetFlixAPI
{
    /// <summary>
    /// A title as read from its JSON details; ParentID is 0 when the title has none.
    /// </summary>
    public class Movie
    {
        public Movie(JsonMovieDetails details)
        {
            ID = Convert.ToInt64(details.id);
            ParentID = string.IsNullOrEmpty(details.parentID) ? 0 : Convert.ToInt64(details.parentID);
            Title = details.title;
            Genre = details.genre;
            MpaaRating = details.mpaa;
            Synopsis = details.synopsis;
            StarRating = details.starClarityData.average;

            int year;
            int.TryParse(details.year, out year);
            Year = year;

            // The running time arrives as text such as "1hr 52m" or "112 minutes".
            Match length = Regex.Match(details.len ?? "", @"^\s*(?:(?<h>\d+)\s*h\w*)?\s*(?:(?<m>\d+)\s*m)?");
            Length = (length.Groups["h"].Success ? Convert.ToInt32(length.Groups["h"].Value) * 60 : 0) +
                     (length.Groups["m"].Success ? Convert.ToInt32(length.Groups["m"].Value) : 0);

            if (details.starring != null)
            {
                Actors = Array.ConvertAll(details.starring, person => new Person(person.name));
            }

            Url = "http://www.netflix.com/Movie/" + Regex.Replace(Title ?? "", "[^A-Za-z0-9]+", "_") + "/" + ID;
            LargeBoxImage = new Image("http://cdn.nflximg.com/us/boxshots/large/" + ID + ".jpg");
            SmallBoxImage = new Image("http://cdn.nflximg.com/us/boxshots/small/" + ID + ".jpg");
            // Downloads are saved under this name, and the downloaded titles are found again by it.
            Filename = ID + ".wmv";
        }

        public long ID { get; private set; }
        public long ParentID { get; private set; }
        public string Title { get; private set; }
        public string Url { get; private set; }
        public string Genre { get; private set; }
        public string MpaaRating { get; private set; }
        public string StarRating { get; private set; }
        public int Year { get; private set; }
        /// <summary>
        /// Running time in minutes; 0 when unknown.
        /// </summary>
        public int Length { get; private set; }
        public string Synopsis { get; private set; }
        public Image LargeBoxImage { get; private set; }
        public Image SmallBoxImage { get; private set; }
        public Person[] Actors { get; private set; }
        public string Filename { get; private set; }
    }
}
