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
    /// The sign-in the setup program and the add-in share: the app store file that
    /// ExtenderSetupForm names, emptied of the sign-in for each test and restored after.
    /// </summary>
    public class StoredSignIn : IDisposable
    {
        public static readonly string StorePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\vmcNetFlix_Data\vmcNetFlix_AppStore";
        private readonly object username, password;

        public StoredSignIn()
        {
            DataStoreHashTable store = new DataStoreHashTable(StorePath);
            username = store["LoginUsername"];
            password = store["LoginPassword"];
            store.Remove("LoginUsername");
            store.Remove("LoginPassword");
        }

        public void Store(string user, string plainPassword)
        {
            DataStoreHashTable store = new DataStoreHashTable(StorePath);
            store["LoginUsername"] = user;
            store["LoginPassword"] = Encryption64.EncryptString(plainPassword);
        }

        public void Dispose()
        {
            DataStoreHashTable store = new DataStoreHashTable(StorePath);
            store.Remove("LoginUsername");
            store.Remove("LoginPassword");
            if (username != null)
            {
                store["LoginUsername"] = username;
                store["LoginPassword"] = password;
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
            using (new StoredSignIn())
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
            using (StoredSignIn signIn = new StoredSignIn())
            {
                signIn.Store("member@example.com", "popcorn");
                string log = Path.Combine(Path.GetTempPath(), "vmcExtenderSetup.log");
                string buffer = Path.Combine(Path.GetTempPath(), "AxPlayer", "pbuffer.wmv");
                Directory.CreateDirectory(Path.GetDirectoryName(buffer));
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
