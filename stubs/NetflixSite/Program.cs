// Starts the movie-site stand-in (see SiteServer) at the NetflixSiteAddress appSetting.
using System;
using System.IO;
using System.Threading;

namespace NetflixSite
{
    static class Program
    {
        static void Main()
        {
            string address = SiteRedirect.Address.ToString();
            new SiteServer(address, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json")).Start();
            Console.WriteLine("Movie-site stand-in serving " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
