using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using MediaCenterHost;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Xunit;

namespace vmcNetFlix.Tests
{
    /// <summary>
    /// The add-in in the stand-in host, signed in to the site stand-in with a stored sign-in.
    /// </summary>
    [Collection("Site")]
    public class AddInTestBase : IDisposable
    {
        protected readonly SiteFixture Fixture;
        protected readonly AppStore Store = new AppStore();
        protected Host Host;

        public AddInTestBase(SiteFixture fixture)
        {
            Fixture = fixture;
            fixture.Site.Reset();
            Store.StoreSignIn("member@example.com", "popcorn");
        }

        public void Dispose()
        {
            if (Host != null)
            {
                Host.Close();
            }
            Store.Dispose();
        }

        /// <summary>
        /// Launches the add-in's instance entry point, as MyAddInStub does once it is the only copy.
        /// </summary>
        protected void Launch()
        {
            if (Host != null)
            {
                Host.Close();
            }
            Host = new Host(TextWriter.Null);
            Host.Invoke(() => Host.AddInHost.MediaCenterEnvironment.LaunchEntryPoint(Host.ApplicationId, Host.InstanceEntryPoint, null));
            WaitFor(() => Saw("Page Menu") || Saw("Dialog"));
        }

        protected bool Saw(string prefix)
        {
            lock (Host.Records)
            {
                return Host.Records.Any(r => r.StartsWith(prefix));
            }
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Reads model state on the application thread.
        /// </summary>
        protected T Read<T>(Func<T> read)
        {
            T value = default(T);
            Host.Invoke(() => value = read());
            return value;
        }

        protected object Page
        {
            get { return Read(() => PageSession.Current.CurrentProperties["Page"]); }
        }

        protected string[] Descriptions(Func<IList> items)
        {
            return Read(() => items().Cast<ModelItem>().Select(c => c.Description).ToArray());
        }

        /// <summary>
        /// A DownloadProxy as the service would call back on. Mono has no ServiceController, so
        /// the add-in cannot make one here.
        /// </summary>
        protected static object NewDownloadProxy()
        {
            return FormatterServices.GetUninitializedObject(typeof(Application).Assembly.GetType("vmcNetFlix.DownloadProxy"));
        }

        protected static void PutDownloadProxyInPlace()
        {
            typeof(Application).GetField("downloadProxy", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Application.Current, NewDownloadProxy());
        }

        protected string[] Titles(IList items)
        {
            return Read(() => items.Cast<object>().Select(item => (string)item.GetType().GetProperty("Title").GetValue(item, null)).ToArray());
        }

        protected void WaitForTitles(Func<IList> items, params string[] titles)
        {
            WaitFor(() => Titles(items()).SequenceEqual(titles));
        }

        protected GalleryPage ChooseCategory(NetFlixMovieTypes category)
        {
            Host.Execute("Page.Categories " + (int)category);
            return Read(() => Application.Current.CategoryMenu.Page);
        }

        /// <summary>
        /// Opens the details of the chosen category's gallery item with this title.
        /// </summary>
        protected DetailsPage OpenDetails(GalleryPage gallery, string title)
        {
            int index = Array.IndexOf(Titles(gallery.Content), title);
            Host.Execute("Page.Page.Content " + index);
            WaitFor(() => Page is DetailsPage && Read(() => ((DetailsPage)Page).Title) == title);
            return (DetailsPage)Page;
        }

        /// <summary>
        /// Plays The Quiet Harbor from its details with a download proxy in place, then stops it once
        /// the player has seen it playing; the "unable to play" question gets answer.
        /// </summary>
        protected void PlayUntilItStops(DialogResult answer)
        {
            Launch();
            GalleryPage instant = Read(() => Application.Current.CategoryMenu.Page);
            WaitForTitles(() => instant.Content, "The Quiet Harbor", "Harbor Lights");
            DetailsPage details = OpenDetails(instant, "The Quiet Harbor");
            PutDownloadProxyInPlace();
            Host.AddInHost.MediaCenterEnvironment.DialogAnswer = answer;
            RunCommand(details.Commands, "Play");
            WaitFor(() => Saw("Play Video:"));
            StopOnceSeenPlaying();
            WaitFor(() => Saw("Dialog [Unable to Play]"));
        }

        /// <summary>
        /// The add-in polls the player every 3 seconds and asks only once it has seen it playing.
        /// </summary>
        protected void StopOnceSeenPlaying()
        {
            Thread.Sleep(4000);
            Host.AddInHost.MediaCenterEnvironment.MediaExperience.Transport.PlayState = PlayState.Stopped;
        }

        protected void RunCommand(IList commands, string description)
        {
            int index = Read(() => commands.Cast<ModelItem>().ToList().FindIndex(c => c.Description == description));
            Assert.True(index >= 0, description);
            Host.Invoke(() => ((Command)commands[index]).Invoke());
        }
    }

    public class AddInTests : AddInTestBase
    {
        public AddInTests(SiteFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void LaunchSignsInShowsTheMenuAndASecondLaunchReturnsToIt()
        {
            Host = new Host(TextWriter.Null);
            Host.LaunchAddIn();
            WaitFor(() => Saw("Page Menu"));
            Assert.Equal(new[] { "Launch vmcNetFlix.MyAddInInstance", "Page Loading", "Page Menu" }, Host.Records.ToArray());
            Assert.True(Fixture.Site.SignedIn);

            MenuCategory menu = (MenuCategory)Page;
            Assert.Equal(new[] { "Watch Now", "Watch New", "Your Queue", "Browse New", "Browse DVDs", "Watch Later" },
                Descriptions(() => menu.Categories.Options));
            TreeView genres = Read(() => Application.Current.GenreTreeView);
            Assert.Equal(new[] { "Comedies", "Dramas", "Action Adventure" }, Read(() => genres.ChildNodes.Cast<GenreTreeNode>().Select(n => n.Title).ToArray()));
            GenreTreeNode comedies = Read(() => (GenreTreeNode)genres.ChildNodes[0]);
            Assert.Equal("Dark Comedies", Read(() => ((GenreTreeNode)comedies.ChildNodes[0]).Title));
            Assert.False(Read(() => comedies.Checked.Value));

            Host.LaunchAddIn();
            Assert.Equal("Return to the application", Host.Records.Last());

            Host.Close();
            Host = null;
            Assert.False(Fixture.Site.SignedIn);
        }

        [Fact]
        public void AFailedSignInIsToldInADialog()
        {
            Store.StoreSignIn("member@example.com", "wrong");
            Launch();
            Assert.Contains("Dialog [NetFlix] Unable to sign in to NetFlix as member@example.com. (Ok)", Host.Records);

            Store.Set("LoginPassword", "");
            Launch();
            Assert.True(Saw("Dialog [NetFlix] No NetFlix sign-in is stored."));

            Store.StoreSignIn("member@example.com", "popcorn");
            Fixture.Site.Data.Notice = "scheduled maintenance tonight";
            Launch();
            Assert.Contains("Dialog [NetFlix] Scheduled Maintenance on the Netflix server (Ok)", Host.Records);
        }

        [Fact]
        public void ACategoryGalleryIsFilledThroughItsFilters()
        {
            Store.Set("GenreFilters", new ArrayList { 5763 });
            Launch();
            WaitForTitles(() => Application.Current.CategoryMenu.Page.Content, "The Quiet Harbor", "Harbor Lights");

            GalleryPage queue = ChooseCategory(NetFlixMovieTypes.YourQueue);
            WaitForTitles(() => queue.Content, "Laughing Matters", "Night Train");
            Host.Execute("Page.Page.Filters 2");
            WaitForTitles(() => queue.Content, "Grim Giggles", "Night Train");

            // A checked genre is a filter of its own after the category's lists.
            GalleryPage dvds = ChooseCategory(NetFlixMovieTypes.BrowseDVDs);
            Assert.Equal(new[] { "Top 100", "Dramas" }, Descriptions(() => dvds.Filters.Options));
            WaitForTitles(() => dvds.Content, "The Quiet Harbor", "Laughing Matters", "Night Train");
            Host.Execute("Page.Page.Filters 1");
            WaitForTitles(() => dvds.Content, "The Quiet Harbor");
        }

        [Fact]
        public void GallerySortAndTheParentalFilterApply()
        {
            Store.Set("GallerySort", (int)GalleryItemSort.Title);
            Store.Set("GalleryOrder", (int)GallerySortOrder.Descending);
            Store.Set("GallerySize", (int)GalleryItemSize.Large);
            Store.Set("ParentalControl", (int)ParentalControlEnum.Filter);
            Store.Set("MaximumRating", 2);
            Launch();

            GalleryPage recommended = ChooseCategory(NetFlixMovieTypes.BrowseDVDs);
            Assert.Equal(GalleryItemSize.Large, recommended.ItemSize);
            // Sorted by title without the article, last first.
            WaitForTitles(() => recommended.Content, "The Quiet Harbor", "Night Train", "Laughing Matters");

            // The R-rated title is left out.
            GalleryPage queue = ChooseCategory(NetFlixMovieTypes.YourQueue);
            Host.Execute("Page.Page.Filters 2");
            WaitForTitles(() => queue.Content, "Night Train");
        }

        [Fact]
        public void ADetailsCommandChangesTheQueueOnTheSite()
        {
            Launch();
            GalleryPage queue = ChooseCategory(NetFlixMovieTypes.YourQueue);
            WaitForTitles(() => queue.Content, "Laughing Matters", "Night Train");
            DetailsPage details = OpenDetails(queue, "Night Train");

            RunCommand(details.Commands, "Move to Top of Queue");
            WaitFor(() => Saw("Dialog [Move to Top of Queue] Night Train"));
            Assert.Equal(new long[] { 60010004, 60010002 }, Fixture.Site.Data.Queue);
            Assert.DoesNotContain("Move to Top of Queue", Descriptions(() => details.Commands));

            RunCommand(details.Commands, "Remove from Queue");
            WaitFor(() => Saw("Dialog [Remove from Queue] Night Train"));
            Assert.Equal(new long[] { 60010002 }, Fixture.Site.Data.Queue);
            WaitFor(() => Read(() => details.Commands.Cast<ModelItem>().Any(c => c.Description == "Add to Queue")));
        }

        [Fact]
        public void FavouritesAreKeptAcrossLaunches()
        {
            Launch();
            GalleryPage queue = ChooseCategory(NetFlixMovieTypes.YourQueue);
            WaitForTitles(() => queue.Content, "Laughing Matters", "Night Train");
            DetailsPage details = OpenDetails(queue, "Laughing Matters");
            RunCommand(details.Commands, "Add to Favorites");
            WaitFor(() => Saw("Dialog [Added to Favorites] Laughing Matters"));

            Launch();
            GalleryPage favourites = ChooseCategory(NetFlixMovieTypes.YourQueue);
            Host.Execute("Page.Page.Filters 1");
            WaitForTitles(() => favourites.Content, "Laughing Matters");
        }

        [Fact]
        public void TheEpisodesPageListsTheSeriesEpisodes()
        {
            Store.Set("MaxDownloadBandwidth", (int)StreamBitrates.Bitrate700);
            Launch();
            GalleryPage instant = Read(() => Application.Current.CategoryMenu.Page);
            WaitForTitles(() => instant.Content, "The Quiet Harbor", "Harbor Lights");
            DetailsPage details = OpenDetails(instant, "Harbor Lights");

            RunCommand(details.Commands, "Play");
            WaitFor(() => Page is EpisodePage);
            EpisodePage episodes = (EpisodePage)Page;
            Assert.Equal(70020000, episodes.ParentID);
            Assert.Equal(new[] { "Arrival", "The Storm", "Low Tide" }, Titles(episodes.Content));
            EpisodeResult first = Read(() => (EpisodeResult)episodes.Content[0]);
            Assert.Equal("Play", first.Metadata1);
            Assert.Equal("44 min | TV-PG | 2009 | 4.0 stars", first.Metadata2);

            // Without the download service the stream cannot be played.
            Host.Invoke(first.Invoke);
            WaitFor(() => Saw("Dialog [Play] The NetFlix download service is not installed or not running."));

            // No episode stream fits the 700 kbit/s download setting.
            Host.Execute("back");
            RunCommand(details.Commands, "Download");
            WaitFor(() => Page is EpisodePage && Read(() => ((EpisodePage)Page).Downloading));
            Host.Invoke(((EpisodeResult)Read(() => ((EpisodePage)Page).Content[0])).Invoke);
            WaitFor(() => Saw("Dialog [Download Failed] The download could not be started."));
        }

        [Fact]
        public void PlayStreamReachesThePlayerThroughTheStreamingProxy()
        {
            // Playback that stops, once seen playing, asks whether to set the extender player up.
            PlayUntilItStops(DialogResult.No);

            // The best stream within the 3080 kbit/s setting, through the proxy on the default port.
            Assert.True(Saw("Play Video: http://localhost:8090/movies/" + NetflixSite.SiteRedirect.Address.Authority + "/streams/60010001_2000.wmv"));
            Assert.True(Host.AddInHost.MediaCenterEnvironment.MediaExperience.FullScreen);
        }
    }
}
