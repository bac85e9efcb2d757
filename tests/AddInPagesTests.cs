using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Torteno.Utilities.NetFlixAPI;
using Common.Utilities;
using MediaCenterHost;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Xunit;

namespace vmcNetFlix.Tests
{
    public class AddInPagesTests : AddInTestBase
    {
        public AddInPagesTests(SiteFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void SettingsChangedInThePageAreReadBackByANewApplication()
        {
            Launch();
            Host.Execute("Application.MenuCommands 2");
            SettingsPage settings = (SettingsPage)Page;
            Assert.Equal("Gallery size: Medium", Descriptions(() => settings.Commands)[0]);
            Host.Execute("Page.Commands 0");
            Assert.Equal("Gallery size: Large", Descriptions(() => settings.Commands)[0]);

            // The genre tree: a checked genre becomes a filter.
            Host.Execute("Page.Commands 11");
            Assert.Equal("Dramas", Read(() => ((TreeNode)((TreeView)Page).ChildNodes[1]).Title));
            Host.Execute("Page.ChildNodes.1.Checked 1");
            Host.Execute("back");

            // The folder tree: the folder invoked last becomes the videos folder.
            Host.Execute("Page.Commands 10");
            Host.Execute("Page.ChildNodes 0");
            int temp = Read(() => ((TreeNode)((TreeView)Page).ChildNodes[0]).ChildNodes.Cast<TreeNode>().ToList().FindIndex(n => n.Title == "tmp"));
            Host.Execute("Page.ChildNodes.0.ChildNodes " + temp);

            Launch();
            Assert.Equal((int)GalleryItemSize.Large, Read(() => Application.Current.GallerySize.ChosenIndex));
            Assert.Equal("/tmp/", Read(() => Application.Current.VideosDirectory));
            GalleryPage dvds = ChooseCategory(NetFlixMovieTypes.BrowseDVDs);
            Assert.Equal(GalleryItemSize.Large, dvds.ItemSize);
            Assert.Equal(new[] { "Top 100", "Dramas" }, Descriptions(() => dvds.Filters.Options));
        }

        [Fact]
        public void TheSignInTypedInTheSettingsIsStoredForTheSetupProgram()
        {
            Store.Set("LoginPassword", "");
            Store.Set("LoginUsername", "");
            Launch();
            WaitFor(() => Page is SettingsPage);

            Host.Execute("Page.Commands 12");
            Host.Execute("Page = member@example.com");
            WaitFor(() => Saw("Page Settings") && Host.Records.Count(r => r == "Page Settings") == 2);
            Host.Execute("Page.Commands 13");
            Host.Execute("Page = popcorn");
            WaitFor(() => Saw("Page Menu"));

            // The setup program finds the sign-in and goes on to wait for the player.
            string log = Path.Combine(Path.GetTempPath(), "vmcExtenderSetup.log");
            File.Delete(log);
            using (Process setup = Process.Start(new ProcessStartInfo("mono", "vmcExtenderSetup.exe 0") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                try
                {
                    WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Waiting for setup to complete"));
                }
                finally
                {
                    setup.Kill();
                }
            }
        }

        [Fact]
        public void SearchResultsOpenTheirDetails()
        {
            Launch();
            ChooseCategory(NetFlixMovieTypes.YourQueue);
            Host.Execute("Application.MenuCommands 0");
            Assert.True(Saw("Dialog [Search] Search is not available in Your Queue."));

            ChooseCategory(NetFlixMovieTypes.BrowseDVDs);
            Host.Execute("Application.MenuCommands 0");
            Host.Execute("Page = Harbor");
            ContentPage results = (ContentPage)Page;
            WaitForTitles(() => results.Content, "The Quiet Harbor");
            Assert.Equal("DVD", Read(() => ((SearchResult)results.Content[0]).Type));

            Host.Execute("Page.Content 0");
            WaitFor(() => Page is DetailsPage);
            Assert.Equal("The Quiet Harbor", Read(() => ((DetailsPage)Page).Title));
        }

        [Fact]
        public void TheDownloadsPageFollowsProgressAndCompletion()
        {
            Launch();
            IDownloadManagerCallback service = (IDownloadManagerCallback)NewDownloadProxy();
            ApplicationExperience watchNow = Read(() => Application.Current.GetExperienceFromId(0));
            Movie movie = Read(() => Application.Current.NetFlixSession.GetMovie(60010001));
            Host.Invoke(() => watchNow.AddToActiveDownloads(watchNow.CreateSearchResult(movie)));

            Host.Execute("Application.MenuCommands 1");
            DownloadsPage downloads = (DownloadsPage)Page;
            Assert.Equal(new[] { "The Quiet Harbor" }, Titles(downloads.Content));
            SearchResult item = Read(() => (SearchResult)downloads.Content[0]);

            service.UpdateDownloadedFraction(0, 60010001, 0, 0.5f);
            WaitFor(() => Read(() => item.DownloadProgress) == 0.5f);

            // Complete: the user is asked whether to see the title, and the answer is yes.
            service.UpdateDownloadedFraction(0, 60010001, 0, 1f);
            WaitFor(() => Page is DetailsPage);
            Assert.True(Saw("Dialog [Download Complete] The Quiet Harbor has been downloaded. Show its details? (Yes, No)"));
            Assert.True(Saw("Return to the application"));
            Assert.Empty(Titles(downloads.Content));

            Host.Invoke(() => watchNow.AddToActiveDownloads(watchNow.CreateSearchResult(movie)));
            service.UpdateDownloadedFraction(0, 60010001, 2, 1f);
            WaitFor(() => Saw("Dialog [Download Failed] The Quiet Harbor"));
        }

        [Fact]
        public void PlaybackThatStopsRunsTheExtenderSetupAndPlaysAgain()
        {
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "1");
            string buffer = Path.Combine(Path.GetTempPath(), "AxPlayer", "pbuffer.wmv");
            Directory.CreateDirectory(Path.GetDirectoryName(buffer));
            string log = Path.Combine(Path.GetTempPath(), "vmcExtenderSetup.log");
            File.Delete(log);
            PlayUntilItStops(DialogResult.Yes);

            // The setup program runs with the stored sign-in; the player's buffer fills.
            WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Waiting for setup to complete (90 seconds max)"));
            File.WriteAllText(buffer, "");
            Thread.Sleep(1500);
            File.WriteAllText(buffer, "player data");
            WaitFor(() => Saw("Dialog [Extender Player Setup] The player has been set up."));
            WaitFor(() => Host.Records.Count(r => r.StartsWith("Play Video:")) == 2);

            Host.AddInHost.MediaCenterEnvironment.DialogAnswer = DialogResult.No;
            StopOnceSeenPlaying();
        }
    }

    public class MovieCacheTests
    {
        private static EnhancedMovie Cached(long id, string title, int year, string stars)
        {
            DataSetHelpers.GalleryItem item = new DataSetHelpers.GalleryItem { ItemId = id, Title = title, Year = year, Stars = stars };
            return new EnhancedMovie(item, new Movie(new JsonMovieDetails { id = id.ToString(), title = title, year = year.ToString() }));
        }

        [Fact]
        public void TheCacheFindsTitlesByIdAndKeywordAndOrdersThem()
        {
            MovieCacheSingleton cache = MovieCacheSingleton.Instance;
            try
            {
                cache.Add(Cached(3, "Night Train", 2011, "3.5"));
                cache.Add(Cached(1, "The Quiet Harbor", 2004, "3.8"));
                cache.Add(Cached(2, "Harbor Lights", 2009, "4.0"));
                cache.Add(Cached(4, "Grim Giggles", 2004, "4.2"));

                Assert.Equal("Harbor Lights", cache.Get(2).Movie.Title);
                Assert.Null(cache.Get(9));
                Assert.Equal(new[] { "The Quiet Harbor", "Harbor Lights" }, cache.Search("Harbor").Select(m => m.Movie.Title));
                Assert.Equal(new[] { "Grim Giggles", "Harbor Lights", "Night Train", "The Quiet Harbor" }, cache.MoviesByTitle.Select(m => m.GalleryItem.Title));
                Assert.Equal(new[] { "Grim Giggles", "The Quiet Harbor", "Harbor Lights", "Night Train" }, cache.MoviesByYear.Select(m => m.GalleryItem.Title));
                Assert.Equal(new long[] { 3, 1, 2, 4 }, cache.MoviesByStarRating.Select(m => m.GalleryItem.ItemId));
            }
            finally
            {
                cache.Dispose();
            }
        }
    }
}
