using System;
using System.IO;
using Common.Torteno.Utilities.NetFlixAPI;
using NetflixSite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vmcNetFlix.Tests
{
    /// <summary>
    /// Runs the movie-site stand-in at the address the test config names; the config's
    /// webRequestModules send the site's addresses there.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly SiteServer Site;

        public SiteFixture()
        {
            Site = new SiteServer(SiteRedirect.Address.ToString(),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json"));
            Site.Start();
        }

        public NetFlixSession SignIn()
        {
            Site.Reset();
            return new NetFlixSession(Site.Data.Account.Email, Site.Data.Account.Password, true);
        }

        public void Dispose()
        {
            Site.Stop();
        }
    }

    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
