// Part of the movie-site stand-in: registered under system.net/webRequestModules for the site's
// addresses, it sends each request to the stand-in at the NetflixSiteAddress appSetting.
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace NetflixSite
{
    public class SiteRedirect : IWebRequestCreate
    {
        /// <summary>
        /// The appSetting is read from the program's config file itself: under the test host,
        /// once Mono's System.Web is used, ConfigurationManager.AppSettings answers null.
        /// </summary>
        public static readonly Uri Address = new Uri(XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
            .Descendants("appSettings").Elements("add").First(e => (string)e.Attribute("key") == "NetflixSiteAddress").Attribute("value").Value);

        public WebRequest Create(Uri uri)
        {
            UriBuilder target = new UriBuilder(uri) { Scheme = Address.Scheme, Host = Address.Host, Port = Address.Port };
            return WebRequest.CreateDefault(target.Uri);
        }
    }
}
