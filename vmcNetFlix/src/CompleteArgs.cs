/*
 * Bundles a gallery page with a movie so both travel together as one object.
 */
using System.ServiceModel;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Common.Torteno.Utilities.NetFlixAPI;

namespace vmcNetFlix
{
    public class CompleteArgs
    {
        public GalleryPage page;
        public Common.Torteno.Utilities.NetFlixAPI.Movie movie;
        public CompleteArgs(GalleryPage page, Common.Torteno.Utilities.NetFlixAPI.Movie movie)
        {
            this.page = page;
            this.movie = movie;
        }
    }
}
