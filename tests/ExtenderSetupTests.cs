using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Common.Utilities;
using vmcExtenderSetup;
using Xunit;

namespace vmcNetFlix.Tests
{
    /// <summary>
    /// The app store and favorites files that ExtenderSetupForm and the add-in name: each test
    /// starts without a stored sign-in, and the files are put back as they were after it.
    /// </summary>
    public class AppStore : IDisposable
    {
        public static readonly string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\vmcNetFlix_Data\";
        private static readonly string[] Files = { Folder + "vmcNetFlix_AppStore", Folder + "vmcNetFlix_Favorites" };
        private readonly byte[][] saved;

        public AppStore()
        {
            saved = Array.ConvertAll(Files, file => File.Exists(file) ? File.ReadAllBytes(file) : null);
            Array.ForEach(Files, File.Delete);
        }

        public void Set(string key, object value)
        {
            new DataStoreHashTable(Files[0])[key] = value;
        }

        public void StoreSignIn(string user, string plainPassword)
        {
            Set("LoginUsername", user);
            Set("LoginPassword", Encryption64.EncryptString(plainPassword));
        }

        public void Dispose()
        {
            for (int i = 0; i < Files.Length; i++)
            {
                if (saved[i] != null)
                {
                    File.WriteAllBytes(Files[i], saved[i]);
                }
                else
                {
                    File.Delete(Files[i]);
                }
            }
        }
    }

    public class ExtenderSetupTests
    {
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        [Fact]
        public void WithoutAStoredSignInSetupReportsMissingCredentials()
        {
            using (new AppStore())
            using (ExtenderSetupForm form = new ExtenderSetupForm(0))
            {
                WaitFor(() => form.LastResult() != null);
                Assert.Equal(ExtenderSetupResult.ErrorCode.MissingAuthenticationCredentials, form.LastResult().Code);
                Assert.Contains("Netflix Username/Password not found.", File.ReadAllText(Logging.LogFile));
            }
        }

        [Fact]
        public void WithAStoredSignInSetupExitsWithSuccessOnceThePlayerBufferFills()
        {
            using (AppStore store = new AppStore())
            {
                store.StoreSignIn("member@example.com", "popcorn");
                string log = Path.Combine(Path.GetTempPath(), "vmcExtenderSetup.log");
                string buffer = Path.Combine(Path.GetTempPath(), "AxPlayer", "pbuffer.wmv");
                // On a first run the player has not made its folder yet.
                if (Directory.Exists(Path.GetDirectoryName(buffer)))
                {
                    Directory.Delete(Path.GetDirectoryName(buffer), true);
                }
                File.Delete(log);

                ProcessStartInfo start = new ProcessStartInfo("mono", "vmcExtenderSetup.exe 0") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
                start.EnvironmentVariables["MONO_MANAGED_WATCHER"] = "1";
                using (Process setup = Process.Start(start))
                {
                    try
                    {
                        WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Waiting for setup to complete (90 seconds max)"));
                        Assert.False(setup.HasExited);

                        // The watcher counts a change to a non-empty buffer file.
                        File.WriteAllText(buffer, "");
                        Thread.Sleep(1500);
                        File.WriteAllText(buffer, "player data");
                        Assert.True(setup.WaitForExit(20000));
                        Assert.Equal((int)ExtenderSetupResult.ErrorCode.Success, setup.ExitCode);
                    }
                    finally
                    {
                        if (!setup.HasExited)
                        {
                            setup.Kill();
                        }
                    }
                }
            }
        }

        [Fact]
        public void DataStoreHashTableKeepsItsValuesAcrossInstances()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "store");
            DataStoreHashTable store = new DataStoreHashTable(file);
            store.Add(60010001L, null);
            store["GallerySize"] = 2;
            store.Add("gone", "x");
            store.Remove("gone");

            DataStoreHashTable reloaded = new DataStoreHashTable(file);
            Assert.Equal(2, reloaded.Count);
            Assert.True(reloaded.Contains(60010001L));
            Assert.Equal(2, reloaded["GallerySize"]);
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
    }
}
