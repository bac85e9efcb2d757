extern alias service;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using NetflixSite;
using Xunit;
using DownloadItem = service::vmcNetFlix.DownloadItem;
using DownloadManager = service::vmcNetFlix.DownloadManager;
using NetFlixWebServer = service::vmcNetFlix.NetFlixWebServer;

namespace vmcNetFlix.Tests
{
    /// <summary>
    /// Records what the download service reports back, as the add-in's DownloadProxy receives it.
    /// </summary>
    public class RecordingCallback : service::IDownloadManagerCallback
    {
        public readonly List<KeyValuePair<int, float>> Reports = new List<KeyValuePair<int, float>>();
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);

        public void UpdateDownloadedFraction(int experienceId, int itemId, int status, float newFraction)
        {
            lock (Reports)
            {
                Reports.Add(new KeyValuePair<int, float>(status, newFraction));
            }
            if (newFraction == 1)
            {
                Ended.Set();
            }
        }

        /// <summary>
        /// The status of the one report of the end; a progress report can still arrive after it.
        /// </summary>
        public int EndStatus
        {
            get
            {
                lock (Reports)
                {
                    return Reports.Single(r => r.Value == 1).Key;
                }
            }
        }
    }

    [Collection("Site")]
    public class DownloadServiceTests : IDisposable
    {
        private readonly SiteFixture fixture;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public DownloadServiceTests(SiteFixture fixture)
        {
            this.fixture = fixture;
            fixture.Site.Reset();
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static byte[] StreamBytes(string path, int length)
        {
            byte[] bytes = new byte[length];
            SiteServer.ReadStream(path, 0, bytes, length);
            return bytes;
        }

        private DownloadItem Item(string destination, int itemId)
        {
            return new DownloadItem("tester", new Uri(SiteRedirect.Address + "streams/60010001_1000.wmv"), destination, null, "WmpHostInternetConnection", 3, itemId);
        }

        [Fact]
        public void ADownloadReportsProgressThenCompletion()
        {
            DownloadManager manager = new DownloadManager();
            RecordingCallback callback = new RecordingCallback();
            string file = Path.Combine(folder, "60010001.wmv");

            manager.Download(callback, Item(file, 60010001));
            Assert.True(callback.Ended.WaitOne(20000));

            Assert.Equal(StreamBytes("/streams/60010001_1000.wmv", 300000), File.ReadAllBytes(file));
            Assert.Equal(0, callback.EndStatus);
            Assert.True(callback.Reports.Count > 1);
            Assert.Empty(manager.ActiveDownloadList("tester"));
        }

        [Fact]
        public void APartialFileIsResumedFromItsEnd()
        {
            string file = Path.Combine(folder, "60010001.wmv");
            byte[] partial = Enumerable.Repeat((byte)0xFF, 1000).ToArray();
            File.WriteAllBytes(file, partial);
            RecordingCallback callback = new RecordingCallback();

            new DownloadManager().Download(callback, Item(file, 60010001));
            Assert.True(callback.Ended.WaitOne(20000));

            // Only the missing part was asked for: the first bytes are still the ones on disk.
            byte[] expected = StreamBytes("/streams/60010001_1000.wmv", 300000);
            partial.CopyTo(expected, 0);
            Assert.Equal(expected, File.ReadAllBytes(file));
            Assert.Equal(0, callback.EndStatus);
        }

        [Fact]
        public void ACancelledDownloadEndsWithStatusOne()
        {
            fixture.Site.Data.StreamSize = 200000000;
            DownloadManager manager = new DownloadManager();
            RecordingCallback callback = new RecordingCallback();

            manager.Download(callback, Item(Path.Combine(folder, "60010001.wmv"), 60010001));
            Assert.Equal(new List<int> { 60010001 }, manager.ActiveDownloadList("tester"));
            manager.CancelDownload("tester", 60010001);

            Assert.True(callback.Ended.WaitOne(20000));
            Assert.Equal(1, callback.EndStatus);
            Assert.Empty(manager.ActiveDownloadList("tester"));
        }

        [Fact]
        public void TheServiceRunsUnderMonoServiceWithItsProxyUntilStopped()
        {
            string url = "http://localhost:8090/movies/" + SiteRedirect.Address.Authority + "/streams/60010001_1000.wmv";
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(folder, "service.lock") + " NetFlixDownloadManager.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            // The Public Videos folder, where the service's downloads are served from.
            start.EnvironmentVariables["PUBLIC"] = folder;
            byte[] downloaded = StreamBytes("/streams/60010003_1000.wmv", 1000);
            Directory.CreateDirectory(Path.Combine(folder, "Videos", "NetFlix"));
            File.WriteAllBytes(Path.Combine(folder, "Videos", "NetFlix", "60010003.wmv"), downloaded);
            using (Process service = Process.Start(start))
            {
                byte[] relayed = null;
                for (int i = 0; i < 50 && relayed == null; i++)
                {
                    Thread.Sleep(200);
                    try
                    {
                        relayed = new WebClient().DownloadData(url);
                    }
                    catch (WebException)
                    {
                    }
                }
                Assert.Equal(300000, relayed.Length);
                Assert.Equal(downloaded, new WebClient().DownloadData("http://localhost:8090/downloads/60010003.wmv"));
                WebException missing = Assert.Throws<WebException>(() => new WebClient().DownloadData("http://localhost:8090/downloads/60010004.wmv"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);

                Process.Start("kill", service.Id.ToString()).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.Throws<WebException>(() => new WebClient().DownloadData(url));
            }
        }

        [Fact]
        public void TheProxyRelaysGetAndHeadOfARemoteStream()
        {
            NetFlixWebServer proxy = new NetFlixWebServer(8644);
            proxy.Start();
            try
            {
                string url = "http://localhost:8644/movies/" + SiteRedirect.Address.Authority + "/streams/60010001_1000.wmv";
                using (WebClient client = new WebClient())
                {
                    Assert.Equal(StreamBytes("/streams/60010001_1000.wmv", 300000), client.DownloadData(url));
                }

                HttpWebRequest head = (HttpWebRequest)WebRequest.Create(url);
                head.Method = "HEAD";
                using (HttpWebResponse response = (HttpWebResponse)head.GetResponse())
                {
                    Assert.Equal(300000, response.ContentLength);
                    Assert.Equal("video/x-ms-wmv", response.ContentType);
                }

                WebException refused = Assert.Throws<WebException>(() => new WebClient().DownloadData("http://localhost:8644/movies/a*b/c.wmv"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
            }
            finally
            {
                proxy.Stop();
            }
        }
    }
}
