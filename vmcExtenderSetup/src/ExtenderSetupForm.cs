/*
 * Runs an unattended Netflix sign-in and player warm-up in a hidden form's web browser, then ends
 * the process with an exit code that reports the outcome. The constructor calls Start, which
 * starts a worker thread running Setup. Setup reads and decrypts the stored credentials, clears
 * old files and cookies, sends a logout navigation to the form thread and blocks on setupComplete.
 * The browser's DocumentCompleted handler then steps through the logout, sign-in and member home
 * pages, while a FileSystemWatcher on the player buffer file reports success. Either handler
 * records lastResult and sets the event, and Setup then stops the browser and calls
 * Environment.Exit with that result's code.
 */
using System;
using System.IO;
using System.Web;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Common.Utilities;

namespace vmcExtenderSetup
{
    public partial class ExtenderSetupForm : Form
    {
        #region Private variables

        #region Setup

        /// <summary>
        /// Deleted before each run so that only a fresh write by the player can trigger the
        /// watcher; PlayerFile is the buffer file whose non-empty appearance counts as success.
        /// </summary>
        private String PlayerLog = System.IO.Path.GetTempPath() + "AxPlayer\\AxPlayer.log";
        private String PlayerFile = System.IO.Path.GetTempPath() + "AxPlayer\\pbuffer.wmv";
        /// <summary>
        /// Twenty catalog ids; one is picked at random for each player load attempt and placed into
        /// the CommunityAPIPlay URL.
        /// </summary>
        private String[] InitMovieIds = { 
            "207856",
            "70081786",
            "70070244",
            "1151721",
            "731091",
            "1152828",
            "354611",
            "5670503",
            "70044902",
            "70091061",
            "449931",
            "70071919",
            "60024661",
            "70074605",
            "60029267",
            "1112786",
            "997170",
            "60001804",
            "70075844",
            "1171915"
            };
        /// <summary>
        /// Built by Setup with the URL-encoded credentials in its query string, and navigated to
        /// once the logout page finishes loading.
        /// </summary>
        private String SigninUrl = string.Empty;
        /// <summary>
        /// Counts player URL navigations from the member home page; once it passes five, the next
        /// member home completion records PlayerLoadFailure.
        /// </summary>
        private int PlayerLoadAttempts = 0;
        /// <summary>
        /// Seed example: at hour 10, minute 4, millisecond 250 the seed is 250 * 4 + 10 = 1010.
        /// </summary>
        private Random RandomChoice = new Random(DateTime.Now.Millisecond * DateTime.Now.Minute + DateTime.Now.Hour);
        private DataStoreHashTable applicationStorage = null;

        /// <summary>
        /// Written by the browser handler on the form thread, by the watcher's thread and by Setup,
        /// and read by Setup at exit, hence volatile.
        /// </summary>
        private volatile ExtenderSetupResult lastResult = null;

        #endregion

        #region Threading

        private ThreadStart extenderThreadDelegate;
        private Thread extenderSetupThread;
        /// <summary>
        /// Auto-reset, so one Set releases the single WaitOne in Setup and the event then returns
        /// to unsignaled.
        /// </summary>
        private EventWaitHandle setupComplete = new AutoResetEvent(false);

        /// <summary>
        /// Setup waits base plus additional seconds: 60 + 30 = 90 by default, or 60 + 45 = 105 if
        /// Start is given 45.
        /// </summary>
        private int baseExtenderTimeout = 60;
        private int additionalExtenderTimeout = 30;

        #endregion

        #endregion

        /// <summary>
        /// timeout is extra seconds on top of the 60-second base; zero or a negative value keeps
        /// the 30-second default.
        /// </summary>
        public ExtenderSetupForm(int timeout)
        {
            InitializeComponent();
            // Kept hidden; the designer also sets the window to start minimized.
            this.Hide();
            // The setup thread drives the browser through Invoke, which needs the window handle.
            this.CreateHandle();

            // if additional timeout specified, add it to default
            Start(timeout);
        }

        private void ExtenderSetupForm_Shown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs on the worker thread that Start creates, so every browser call goes through Invoke.
        /// It either returns early when credentials are missing, leaving the result for LastResult,
        /// or waits for a handler's signal and then ends the whole process.
        /// </summary>
        public void Setup()
        {
            Logging.WriteToLog("Extender Setup: starting...");

            // Dropping the cached store makes the credential lookups below read it again on every
            // run.
            applicationStorage = null;
            CleanUpFiles();

            String username = (String)GetApplicationStorageValue("LoginUsername", String.Empty);
            String password = (String)GetApplicationStorageValue("LoginPassword", String.Empty);

            // An empty value means nothing is stored, so only a non-empty password is decrypted.
            if (password != String.Empty)
            {
                password = Encryption64.DecryptString(password);
            }

            // disable FFDSHOW popup
            int? ffdshowInstallation = (int?)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\GNU\ffdshow", "revision", 0);
            // Registry.GetValue gives null when the key is missing and 0 when only the value is
            // missing, so both cases count as not installed.
            if (ffdshowInstallation.HasValue && ffdshowInstallation > 0)
            {
                // FFDSHOW is installed, disable popups
                Logging.WriteToLog("Extender Setup: FFDSHOW detected. Attempting to disable for this user.");

                try
                {
                    // Writes DWORD 0 for the current user only; a failure is logged and setup
                    // carries on.
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\GNU\ffdshow", "isCompMgr", 0, RegistryValueKind.DWord);
                }
                catch (Exception exc)
                {
                    Logging.WriteToLog(String.Format("Extender Setup: Failed to disable FFDSHOW popups - {0}", exc.Message));
                }
            }

            // PHASE 1: initial signin
            Logging.WriteToLog("Extender Setup: Setting up for initial signin.");

            // This path returns without waiting or calling Environment.Exit, so the worker thread
            // simply ends with this result recorded.
            if (password == String.Empty || username == String.Empty)
            {
                Logging.WriteToLog(String.Format("Extender Setup: Netflix Username/Password not found.", String.Empty));
                lastResult = new ExtenderSetupResult(ExtenderSetupResult.ErrorCode.MissingAuthenticationCredentials, "Netflix Username/Password not found.");
                return;
            }

            // UrlEncode keeps special characters from breaking the query: a password such as a&b
            // becomes a%26b instead of starting a new parameter.
            SigninUrl = String.Format("https://www.netflix.com/Signin?email={0}&password1={1}&RememberMe=True&SubmitButton=Click+Here+to+Continue",
                HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password));

            // The browser belongs to the form's thread, so this thread hands it work through Invoke.
            this.Invoke((MethodInvoker)delegate
            {
                // Handle webbrowser's document completion to allow extender to know when to actually set the env up
                netflixBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(netflixBrowser_DocumentCompleted);

                // Now navigate to force the preceding events
                netflixBrowser.Navigate("http://www.netflix.com/LogoutPage");
            });

            // PHASE 2: load the player and download the media file
            Logging.WriteToLog("Extender Setup: Setup player file watcher.");

            // FileSystemWatcher throws for a missing directory, so the AxPlayer temp folder is made
            // first when the player has not made it yet.
            Directory.CreateDirectory(System.IO.Path.GetTempPath() + "AxPlayer\\");
            // The watcher raises Changed on its own thread, and only changes to pbuffer.wmv in
            // this folder reach the handler.
            FileSystemWatcher playerFileWatcher = new FileSystemWatcher(System.IO.Path.GetTempPath() + "AxPlayer\\");
            playerFileWatcher.Filter = "pbuffer.wmv";
            playerFileWatcher.EnableRaisingEvents = true;
            playerFileWatcher.Changed += new FileSystemEventHandler(playerFileWatcher_Changed);

            // wait for thread to complete or an exception has been thrown then quit
            lastResult = new ExtenderSetupResult(ExtenderSetupResult.ErrorCode.Timeout, "Extender Setup timed out.");
            int timeout = baseExtenderTimeout + additionalExtenderTimeout; // seconds
            Logging.WriteToLog(String.Format("Extender Setup: Waiting for setup to complete ({0} seconds max).", timeout));
            // The timed-out branch only logs; lastResult still holds the Timeout result set above
            // unless a handler has replaced it.
            if (!setupComplete.WaitOne(timeout * 1000, false))
            {
                Logging.WriteToLog("Extender Setup: Setup wait timed out.");
            }

            Logging.WriteToLog("Extender Setup: Setup wait completed, closing web browser.");
            // Stop must run on the form thread, like every other browser call made from this
            // thread.
            this.Invoke((MethodInvoker)delegate { netflixBrowser.Stop(); });

            Logging.WriteToLog("Extender Setup: Exit.");
            // Ends the process, hidden form included; the exit code is the integer value of the
            // recorded ErrorCode.
            Environment.Exit((int)lastResult.Code);
        }

        /// <summary>
        /// Called from the constructor on the form thread. It clears the log, applies the timeout,
        /// tears down any earlier run, blanks the browser and starts a new Setup thread. It returns
        /// false without starting anything when the browser does not exist.
        /// </summary>
        public bool Start(int timeout)
        {
            Logging.ClearLog();

            if (timeout > 0)
            {
                additionalExtenderTimeout = timeout;
            }
            if (extenderThreadDelegate != null || extenderSetupThread != null)
            {
                // reset threads
                Stop();
            }

            if (netflixBrowser != null)
            {
                Logging.WriteToLog("Extender Stop: stopping browser.");
                netflixBrowser.Navigate("about:blank");
            }
            else
            {
                Logging.WriteToLog("Extender Start: WebBrowser is NULL.");
                return false;
            }

            // Clears a signal left over from an earlier run, which would otherwise let the new
            // Setup's wait return at once.
            setupComplete.Reset();
            // start Setup thread
            extenderThreadDelegate = new ThreadStart(Setup);
            extenderSetupThread = new Thread(extenderThreadDelegate);
            extenderSetupThread.Start();

            return true;
        }

        public bool IsAlive()
        {
            // Read by the DocumentCompleted handler so it ignores page loads once the Setup thread
            // has ended.
            return extenderSetupThread.IsAlive;
        }

        public bool Stop()
        {
            if (extenderSetupThread.IsAlive)
            {
                Logging.WriteToLog("Extender Stop: aborting thread.");
                // Abort raises ThreadAbortException inside Setup, wherever that thread is
                // currently blocked.
                extenderSetupThread.Abort();
            }

            if (netflixBrowser != null)
            {
                Logging.WriteToLog("Extender Stop: stopping browser.");
                netflixBrowser.Navigate("about:blank");
            }
 
            Logging.WriteToLog("Extender Stop: Done.");

            return true;
        }

        public ExtenderSetupResult LastResult()
        {
            // Null until Setup or a handler records a result.
            return lastResult;
        }

        private void playerFileWatcher_Changed(Object sender, FileSystemEventArgs e)
        {
            // Changed can fire several times while the file is being written. Only a present,
            // non-empty file counts, and any later call just repeats the same Success result and
            // Set.
            if (File.Exists(PlayerFile) && new FileInfo(PlayerFile).Length > 0)
            {
                // file ready
                Logging.WriteToLog("Extender Setup: complete.");
                lastResult = new ExtenderSetupResult(ExtenderSetupResult.ErrorCode.Success, String.Empty);
                // Exit event driven loop to allow application to de-initialize and shutdown thread
                setupComplete.Set();
            }
        }

        private void netflixBrowser_DocumentCompleted(Object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (IsAlive())
            {
                String url = e.Url.ToString();
                String loggedUrl = url.Contains("Signin?") ? url.Substring(0, url.IndexOf('?')) : url;
                
                Logging.WriteToLog(String.Format("Extender Setup: Completed URL = {0}", loggedUrl));

                // The branches test substrings in order; a completed URL that matches none of
                // them, such as about:blank, is ignored.
                if (url.Contains("http://www.netflix.com/LogoutPage"))
                {
                    Logging.WriteToLog("Extender Setup: Attempting to login to Netflix servers.");
                    this.netflixBrowser.Navigate(this.SigninUrl);
                }
                else if (url.Contains("https://www.netflix.com/Signin?"))
                {
                    // Any completed load of a sign-in URL is treated as a rejected login and ends
                    // the wait.
                    Logging.WriteToLog("Extender Setup: Incorrect username/password, cannot proceed past signin page.");
                    lastResult = new ExtenderSetupResult(ExtenderSetupResult.ErrorCode.IncorrectAuthenticationCredentials, "Incorrect username/password.");
                    setupComplete.Set();
                }
                else if (url.Contains("http://www.netflix.com/MemberHome"))
                {
                    // Attempts 0 through 5 each navigate, so six player loads are tried; the
                    // seventh return to member home finds PlayerLoadAttempts = 6 and fails.
                    if (PlayerLoadAttempts > 5)
                    {
                        Logging.WriteToLog("Extender Setup: Cannot load movie player.");
                        lastResult = new ExtenderSetupResult(ExtenderSetupResult.ErrorCode.PlayerLoadFailure, "Cannot load movie player.");
                        setupComplete.Set();
                    }
                    else
                    {
                        Logging.WriteToLog("Extender Setup: Login complete. Attempting to load movie player.");
                        string playerUrl = string.Format("http://www.netflix.com/CommunityAPIPlay?movieid=http://api.netflix.com/catalog/movie/{0}&nbb=y", ChooseRandomMovie()); 
                        this.netflixBrowser.Navigate(playerUrl);
                        PlayerLoadAttempts++;
                    }
                }
                else if (url.Contains("http://www.netflix.com/WatchNowInstall"))
                {
                    Logging.WriteToLog("Extender Setup: Netflix movie player not installed or incorrectly installed.");
                    // Unlike the member home case, this outcome is final and gets no retry.
                    lastResult = new ExtenderSetupResult(ExtenderSetupResult.ErrorCode.PlayerLoadCriticalFailure, "Netflix movie player not installed or incorrectly installed.");
                    setupComplete.Set();
                }
            }
        }

        /// <summary>
        /// Draws from RandomChoice, which is seeded once per form, so successive attempts in one
        /// run come from a single sequence.
        /// </summary>
        private String ChooseRandomMovie()
        {
           // Next(n) returns 0 to n-1, so the index always falls inside InitMovieIds.
           return InitMovieIds[RandomChoice.Next(InitMovieIds.Length)];
        }

        /// <summary>
        /// Called at the start of each Setup so that old player output, DRM temp pages and cookies
        /// do not carry over into the new sign-in.
        /// </summary>
        private void CleanUpFiles()
        {
            try
            {
                // remove media files
                if (File.Exists(PlayerLog))
                {
                    File.Delete(PlayerLog);
                }
                if (File.Exists(PlayerFile))
                {
                    File.Delete(PlayerFile);
                }

                // remove drm temp files
                DirectoryInfo tempDirectoryInfo = new DirectoryInfo(Path.GetTempPath());
                // The Exists check covers a file that is removed between the listing and the
                // delete.
                foreach (FileInfo file in tempDirectoryInfo.GetFiles("drmtemp*.htm"))
                {
                    if (File.Exists(file.FullName))
                    {
                        File.Delete(file.FullName);
                    }
                }

                // remove netflix cookies
                tempDirectoryInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Cookies));
                // Removes cookie files whose names contain netflix, so no earlier session cookie
                // is reused.
                foreach (FileInfo file in tempDirectoryInfo.GetFiles("*netflix*"))
                {
                    if (File.Exists(file.FullName))
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
            catch (Exception exc)
            {
                // One failure skips every remaining deletion in the try block; it is logged and
                // setup continues.
                Logging.WriteToLog("Extender Setup: Exception while cleaning up files: " + exc.Message);
            }
        }

        /// <summary>
        /// Lazily creates the store under the common application data folder on first use and
        /// caches it until Setup clears the field.
        /// </summary>
        private DataStoreHashTable ApplicationStorage
        {
            get
            {
                // Set-up Application Storage            
                if (applicationStorage == null)
                {
                    String applicationStoragePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\vmcNetFlix_Data\";
                    applicationStorage = new DataStoreHashTable(applicationStoragePath + "vmcNetFlix_AppStore");
                }

                return applicationStorage;
            }
        }

        /// <summary>
        /// Lookup order: a value in the application store wins, then the registry value, then the
        /// caller's default.
        /// </summary>
        private object GetApplicationStorageValue(string key, object defaultValue)
        {
            object applicationDefaultValue = defaultValue;
            
            // load from registry            
            try
            {
                // GetValue returns null when the key is missing and defaultValue when only the
                // named value is missing; an exception leaves defaultValue unchanged.
                defaultValue = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Telvalio\vmcNetFlix", key, defaultValue);
            }
            catch (Exception)
            {
                // probably not running as an admin
                // do nothing, allow storage fallback pattern
            }
            
            // fall back to .net storage
            try
            {
                // Store errors are swallowed as well, so the lookup falls through to the registry
                // or default result.
                if (ApplicationStorage.Contains(key))
                {
                    return ApplicationStorage[key];
                }
            }
            catch (Exception)
            {
            }

            // return default value
            if (defaultValue != null)
            {
                return defaultValue;
            }
            else
            {
                // Reached when the registry key is absent and GetValue returned null, which
                // restores the caller's original default; for LoginUsername that is String.Empty.
                return applicationDefaultValue;
            }
        }
    }
}
