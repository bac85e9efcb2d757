using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Common.Torteno.Utilities;
using Common.Torteno.Utilities.NetFlixAPI;
using Xunit;

namespace vmcNetFlix.Tests
{
    public class StringRulesTests
    {
        [Fact]
        public void PluralizeAndSingularizeApplyTheFirstMatchingRule()
        {
            Assert.Equal("people", StringUtilities.Pluralize("person"));
            Assert.Equal("cities", StringUtilities.Pluralize("city"));
            Assert.Equal("boxes", StringUtilities.Pluralize("box"));
            Assert.Equal("matrices", StringUtilities.Pluralize("matrix"));
            Assert.Equal("indices", StringUtilities.Pluralize("index"));
            Assert.Equal("vertices", StringUtilities.Pluralize("vertex"));
            Assert.Equal("complexes", StringUtilities.Pluralize("complex"));

            Assert.Equal("movie", StringUtilities.Singularize("movies"));
            Assert.Equal("series", StringUtilities.Singularize("series"));
            Assert.Equal("shoe", StringUtilities.Singularize("shoes"));
            Assert.Equal("axis", StringUtilities.Singularize("axes"));
            Assert.Equal("analysis", StringUtilities.Singularize("analyses"));
            Assert.Equal("city", StringUtilities.Singularize("cities"));
            Assert.Equal("box", StringUtilities.Singularize("boxes"));
            Assert.Throws<ArgumentException>(() => StringUtilities.Singularize("sheep"));
        }

        [Fact]
        public void PascalCaseJoinsWordsAndDePascalCaseSplitsThem()
        {
            Assert.Equal("OrderLine", StringUtilities.PascalCase("order  line"));
            Assert.Equal("Order Line", StringUtilities.DePascalCase("OrderLine"));
            Assert.Equal("X M L File", StringUtilities.DePascalCase("XMLFile"));
        }

        [Fact]
        public void GetSafeXmlValueFallsBackOnlyWhenNothingIsSelected()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<movie><title>Night Train</title><year /></movie>");
            Assert.Equal("Night Train", XmlUtilities.GetSafeXmlValue(xml, "/movie/title", "none"));
            Assert.Equal("", XmlUtilities.GetSafeXmlValue(xml, "/movie/year", "none"));
            Assert.Equal("none", XmlUtilities.GetSafeXmlValue(xml, "/movie/genre", "none"));
        }
    }

    [Collection("Site")]
    public class WebRequestTests
    {
        private readonly SiteFixture fixture;

        public WebRequestTests(SiteFixture fixture)
        {
            this.fixture = fixture;
            fixture.Site.Reset();
        }

        [Fact]
        public void TextAndJsonRequestsCarryTheSessionCookies()
        {
            CookieCollection cookies = new CookieCollection();
            Dictionary<string, string> form = new Dictionary<string, string> { { "email", "member@example.com" }, { "password1", "popcorn" } };

            Assert.Contains("Signed in.", WebRequestUtilities.MakeHttpPostRequestTextOnly("https://www.netflix.com/Login", form, cookies));
            Assert.Single(cookies.Cast<Cookie>(), c => c.Name == "NetflixId");
            Assert.Contains("YourAccount", WebRequestUtilities.MakeHttpGetRequestTextOnly("https://www.netflix.com/MemberHome", cookies));

            JsonQueueReorderResponse reply = (JsonQueueReorderResponse)WebRequestUtilities.MakeJsonGetRequest(
                "http://www.netflix.com/QueueReorder?movieid=60010004&pos=1", typeof(JsonQueueReorderResponse), cookies);
            Assert.True(reply.result);

            // A second sign-in replaces the cookie of the same name rather than adding one.
            WebRequestUtilities.MakeHttpPostRequestTextOnly("https://www.netflix.com/Login", form, cookies);
            Assert.Single(cookies.Cast<Cookie>(), c => c.Name == "NetflixId");
        }

        [Fact]
        public void CookiesMergeByNameExceptOverAnEmptyValue()
        {
            CookieCollection cookies = new CookieCollection();
            cookies.Add(new Cookie("a", "1", "/", "example.com"));
            cookies.Add(new Cookie("b", "", "/", "example.com"));
            CookieCollection reply = new CookieCollection();
            reply.Add(new Cookie("a", "2", "/", "example.com"));
            reply.Add(new Cookie("b", "3", "/", "example.com"));
            reply.Add(new Cookie("c", "4", "/", "example.com"));

            WebRequestUtilities.ProcessCookies(cookies, reply);

            Assert.Equal(3, cookies.Count);
            Assert.Equal("2", cookies["a"].Value);
            Assert.Equal("", cookies["b"].Value);
            Assert.Equal("4", cookies["c"].Value);
        }

        [Fact]
        public void RangedGetReturnsOnlyTheAskedBytes()
        {
            using (HttpWebResponse response = WebRequestUtilities.MakeHttpGetTransferRequest(
                "http://www.netflix.com/streams/60010001_1000.wmv", null, null, 10, 19))
            {
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal("bytes 10-19/300000", response.Headers["Content-Range"]);
                Assert.Equal(10, response.ContentLength);
            }
        }

        [Fact]
        public void FailedRequestsGiveAnEmptyBody()
        {
            Assert.Equal("", WebRequestUtilities.MakeHttpGetRequestTextOnly("http://www.netflix.com/NoSuchPage"));
            Assert.Equal("", WebRequestUtilities.MakeHttpPostRequestTextOnly("http://127.0.0.1:1/", new Dictionary<string, string>()));
        }
    }

    [Collection("Site")]
    public class SessionTests
    {
        private readonly SiteFixture fixture;

        public SessionTests(SiteFixture fixture)
        {
            this.fixture = fixture;
        }

        private static List<string> Titles(Action<NetFlixSession.MovieProcessCallback> list)
        {
            List<string> titles = new List<string>();
            list((context, movie) => { titles.Add(movie.Title); return true; });
            return titles;
        }

        [Fact]
        public void SignInThenLogOff()
        {
            NetFlixSession session = fixture.SignIn();
            Assert.True(fixture.Site.SignedIn);
            Assert.Equal(new List<long> { 60010002, 60010004 }, session.GetQueueList());

            session.LogOff();
            Assert.False(fixture.Site.SignedIn);
        }

        [Fact]
        public void SignInFailsOnAWrongPasswordOrASiteNotice()
        {
            fixture.Site.Reset();
            Assert.Throws<LoginFailedException>(() => new NetFlixSession("member@example.com", "wrong", true));

            fixture.Site.Data.Notice = "We are down for Scheduled Maintenance.";
            Assert.Equal("Scheduled Maintenance on the Netflix server",
                Assert.Throws<ArgumentException>(() => new NetFlixSession("member@example.com", "popcorn", true)).Message);

            fixture.Site.Data.Notice = "The site is temporarily unavailable.";
            Assert.Equal("The Netflix web site is temporarily unavailable",
                Assert.Throws<ArgumentException>(() => new NetFlixSession("member@example.com", "popcorn", true)).Message);
        }

        [Fact]
        public void FeedsListTheAccountsTitles()
        {
            NetFlixSession session = fixture.SignIn();

            Assert.Equal(new[] { "Laughing Matters", "Night Train" }, Titles(c => session.GetQueue(c, null)));
            Assert.Equal(new[] { "The Quiet Harbor", "Harbor Lights" }, Titles(c => session.GetInstantQueue(c, null)));
            Assert.Equal(new[] { "Laughing Matters" }, Titles(c => session.GetMoviesAtHome(c, null)));
            Assert.Equal(new[] { "Grim Giggles", "Night Train" }, Titles(c => session.GetRecommendations(c, null)));
            Assert.Equal(new[] { "Laughing Matters" }, Titles(c => session.GetRecentlyShippedMovies(c, null)));
            Assert.Equal(new[] { "Night Train" }, Titles(c => session.GetRecentlyReceivedMovies(c, null)));
            Assert.Equal(new[] { "Night Train", "Grim Giggles" }, Titles(c => session.GetNewReleases(c, null)));
            Assert.Equal(new[] { "The Quiet Harbor", "Laughing Matters", "Night Train" }, Titles(c => session.GetTop100(c, null)));
            Assert.Equal(new[] { "Laughing Matters" }, Titles(c => session.GetTop25(296, c, null)));
            Assert.Equal(new List<long> { 60010001, 70020000 }, session.GetInstantQueueList());
        }

        [Fact]
        public void ACallbackReturningFalseStopsTheList()
        {
            NetFlixSession session = fixture.SignIn();
            int calls = 0;
            session.GetTop100((context, movie) => ++calls < 1, null);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void TitleDetailsComeFromTheJsonDetails()
        {
            NetFlixSession session = fixture.SignIn();

            Movie movie = session.GetMovie(60010001);
            Assert.Equal(60010001, movie.ParentID);
            Assert.Equal("The Quiet Harbor", movie.Title);
            Assert.Equal(112, movie.Length);
            Assert.Equal(2004, movie.Year);
            Assert.Equal("3.8", movie.StarRating);
            Assert.Equal(new[] { "Ann Lee", "Tom Reyes" }, movie.Actors.Select(a => a.Name));
            Assert.Equal("60010001.wmv", movie.Filename);
            Assert.Equal(0, session.GetMovie(70020000).Length);

            Movie episode = session.GetMovie(70020002);
            Assert.Equal("Harbor Lights, The Storm", episode.Title);
            Assert.Equal(70020002, episode.ID);
            Assert.Equal(70020000, episode.ParentID);

            Assert.Null(session.GetMovie(12345));
            Assert.Equal("Dramas", session.GetJsonDetails(70020000).genre);
        }

        [Fact]
        public void PreviewsPlaylistsAndStreams()
        {
            NetFlixSession session = fixture.SignIn();

            Assert.EndsWith("streams/60010001_preview.wmv", session.GetMoviePreview(60010001));
            Assert.Equal("", session.GetMoviePreview(60010002));

            MoviePlaylist[] episodes = session.GetMoviePlayLists(70020000);
            Assert.Equal(new long[] { 70020001, 70020002, 70020003 }, episodes.Select(e => e.ID));
            Assert.Equal(new[] { 44, 45, 43 }, episodes.Select(e => e.Length));
            MoviePlaylist single = session.GetMoviePlayLists(60010001).Single();
            Assert.Equal(60010001, single.ID);
            Assert.Equal(0, single.Length);
            Assert.Null(session.GetMoviePlayLists(60010002));

            MoviesPlaylistStream[] streams = session.GetMovieStreams(60010001);
            Assert.Equal(new[] { 1000, 2000 }, streams.Select(s => s.BitRate));
            Assert.Equal(new[] { 1200, 2400 }, streams.Select(s => s.RequiredBandwidth));
            Assert.EndsWith("streams/70020001_1000.wmv", session.GetMovieStreams(70020000).Single().Url);
            Assert.Null(session.GetMovieStreams(60010002));
        }

        [Fact]
        public void BrowseAndSearchFollowEveryPage()
        {
            NetFlixSession session = fixture.SignIn();

            Assert.Equal(new[] { "The Quiet Harbor" },
                Titles(c => session.FindMovies("Harbor", "http://www.netflix.com", "/Search?v1=Harbor&row={0}&type=title&dtl=1", c, null)));
            Assert.Equal(new[] { "The Quiet Harbor", "Harbor Lights" },
                Titles(c => session.FindWatchableMovies("Harbor", "http://www.netflix.com", "/WiSearch?v1=Harbor&row={0}&type=title&dtl=1", c, null)));
            Assert.Equal(new[] { "Laughing Matters" },
                Titles(c => session.FindMoviesUsingURL("http://www.netflix.com/Genre/Comedies/296?pn={0}&vt=tl", "", true, c, null)));
            // Three titles at two a page: the second page has no next link, so paging stops there.
            Assert.Equal(new[] { "Night Train", "Grim Giggles", "The Quiet Harbor" },
                Titles(c => session.FindWatchableMoviesUsingURL("http://www.netflix.com/WiContentPage?vt=tl&pn={0}&csid=1", "&so=1&st=yr", true, c, null)));
            Assert.Equal(new[] { "Grim Giggles", "Harbor Lights" },
                Titles(c => session.FindWatchableMoviesUsingURL("http://www.netflix.com/WiTopPicks", "", false, c, null)));
            Assert.Equal(new[] { "Grim Giggles", "The Quiet Harbor" },
                Titles(c => session.FindNewWatchableMovies("edNewNonTv", c, null)));

            Genre darkComedies = session.GetGenres().Single(g => g.ID == 869);
            Assert.Equal("Dark Comedies", darkComedies.Name);
            Assert.Equal(296, darkComedies.ParentID);
        }

        [Fact]
        public void QueueEditsChangeTheFeeds()
        {
            NetFlixSession session = fixture.SignIn();

            session.AddToQueue(60010001);
            Assert.Equal(new List<long> { 60010002, 60010004, 60010001 }, session.MovieQueueList);
            session.ReorderQueue(60010001, 1);
            Assert.Equal(new List<long> { 60010001, 60010002, 60010004 }, session.MovieQueueList);
            Assert.Throws<QueueException>(() => session.ReorderQueue(60010003, 1));
            session.DeleteFromQueue(60010002);
            Assert.Equal(new List<long> { 60010001, 60010004 }, session.MovieQueueList);

            session.AddToInstantQueue(60010003);
            session.DeleteFromInstantQueue(60010001);
            Assert.Equal(new List<long> { 70020000, 60010003 }, session.InstantQueueList);

            // The next session reads the queues again rather than keep the ones read above.
            NetFlixSession next = fixture.SignIn();
            Assert.Equal(new List<long> { 60010002, 60010004 }, next.MovieQueueList);
            Assert.Equal(new List<long> { 60010001, 70020000 }, next.InstantQueueList);
        }
    }
}
