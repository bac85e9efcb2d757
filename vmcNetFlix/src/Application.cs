using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Common.Torteno.Utilities;
using Common.Torteno.Utilities.NetFlixAPI;
using Common.Utilities;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using vmcExtenderSetup;

namespace vmcNetFlix
{
    /// <summary>
    /// The add-in's heart, reached as Application.Current: it signs in, keeps the settings, the
    /// favorites and the active downloads, and sends the page session to each page with its model.
    /// </summary>
    public class Application : ModelItem
    {
        /// <summary>
        /// What the SetupExtenderPlayer completion handler receives: the ended setup process and the
        /// args the caller passed in.
        /// </summary>
        public class CompleteHandlerArgs
        {
            public Process process;
            public object args;

            public CompleteHandlerArgs(Process process, object args)
            {
                this.process = process;
                this.args = args;
            }
        }

        private const string ViewAddress = "resx://vmcNetFlix/vmcNetFlix.Resources/";

        /// <summary>
        /// The folder of the app store the setup program reads the sign-in from.
        /// </summary>
        private static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\vmcNetFlix_Data\";

        /// <summary>
        /// Rating levels for the parental filter, lowest first; a rating found in none of them is
        /// not allowed while filtering.
        /// </summary>
        private static readonly string[][] RatingLevels =
        {
            new[] { "G", "TV-Y", "TV-Y7", "TV-G" },
            new[] { "PG", "TV-PG" },
            new[] { "PG-13", "TV-14" },
            new[] { "R", "TV-MA" },
            new[] { "NC-17" }
        };

        private static Application current;

        private readonly ExtendedHistoryOrientedPageSession session;
        private readonly AddInHost host;
        private readonly DataStoreHashTable applicationStorage;
        private readonly DataStoreHashTable favoritesList;
        private readonly ArrayListDataSet activeDownloads = new ArrayListDataSet();
        private readonly TreeView genreTreeView = new TreeView();
        private readonly ArrayListDataSet menuCommands = new ArrayListDataSet();
        private NetFlixSession netFlixSession;
        private string username;
        private string signInError;
        private DownloadProxy downloadProxy;
        private MenuCategory categoryMenu;
        private bool isBusy;

        public Application(ExtendedHistoryOrientedPageSession session, AddInHost host)
        {
            current = this;
            this.session = session;
            this.host = host;
            applicationStorage = new DataStoreHashTable(DataFolder + "vmcNetFlix_AppStore");
            favoritesList = new DataStoreHashTable(DataFolder + "vmcNetFlix_Favorites");

            // The option order of each choice is that of the enumeration its index is cast to.
            GallerySize = CreateSetting("GallerySize", "Gallery size", Enum.GetNames(typeof(GalleryItemSize)), (int)GalleryItemSize.Medium);
            GallerySort = CreateSetting("GallerySort", "Gallery sort", Enum.GetNames(typeof(GalleryItemSort)), (int)GalleryItemSort.None);
            GalleryOrder = CreateSetting("GalleryOrder", "Gallery order", Enum.GetNames(typeof(GallerySortOrder)), (int)GallerySortOrder.Ascending);
            ParentalControl = CreateSetting("ParentalControl", "Parental control", Enum.GetNames(typeof(ParentalControlEnum)), (int)ParentalControlEnum.Prompt);
            MaximumRating = CreateSetting("MaximumRating", "Highest rating allowed", Array.ConvertAll(RatingLevels, level => level[0]), 2);
            Thumbnails = CreateSetting("ShowThumbnail", "Thumbnails", new[] { "Hide", "Show" }, 1);
            Player = CreateSetting("UseSLPlayer", "Player", new[] { "Media Center", "Web player" }, 0);
            string[] bitrates = Array.ConvertAll(Enum.GetNames(typeof(StreamBitrates)), name => Regex.Match(name, @"\d+").Value + " kbit/s");
            StreamBitrate = CreateSetting("MaxStreamBandwidth", "Stream bitrate", bitrates, (int)StreamBitrates.Bitrate3080);
            DownloadBitrate = CreateSetting("MaxDownloadBandwidth", "Download bitrate", bitrates, (int)StreamBitrates.Bitrate3080);
            ExtenderTimeoutSetting = CreateSetting("ExtenderTimeout", "Extender setup time-out",
                Array.ConvertAll(Enum.GetNames(typeof(ExtenderTimeout)), name => name.Substring("Timeout".Length)), (int)ExtenderTimeout.Timeout30s);

            menuCommands.Add(new Command(this, "Search", delegate { GoToSearch(); }));
            menuCommands.Add(new Command(this, "Downloads", delegate { GoToDownloads(); }));
            menuCommands.Add(new Command(this, "Settings", delegate { GoToSettings(); }));
        }

        //
        // The application thread, as the host gives it
        //
        public static Application Current
        {
            get { return current; }
        }

        public static bool IsApplicationThread
        {
            get { return Microsoft.MediaCenter.UI.Application.IsApplicationThread; }
        }

        public static void DeferredInvoke(DeferredHandler method, object args, TimeSpan delay)
        {
            Microsoft.MediaCenter.UI.Application.DeferredInvoke(method, args, delay);
        }

        public static void DeferredInvokeOnWorkerThread(DeferredHandler worker, DeferredHandler notify, object args)
        {
            Microsoft.MediaCenter.UI.Application.DeferredInvokeOnWorkerThread(worker, notify, args);
        }

        //
        // State
        //
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    FPC("IsBusy");
                }
            }
        }

        public NetFlixSession NetFlixSession
        {
            get { return netFlixSession; }
        }

        public string Username
        {
            get { return username; }
        }

        public MediaCenterEnvironment MediaCenterEnvironment
        {
            get { return host == null ? null : host.MediaCenterEnvironment; }
        }

        public MenuCategory CategoryMenu
        {
            get { return categoryMenu; }
        }

        public TreeView GenreTreeView
        {
            get { return genreTreeView; }
        }

        /// <summary>
        /// Favorite titles, keyed by their ParentID.
        /// </summary>
        public DataStoreHashTable FavoritesList
        {
            get { return favoritesList; }
        }

        public ArrayListDataSet ActiveDownloads
        {
            get { return activeDownloads; }
        }

        /// <summary>
        /// The menu's own commands: search, downloads and settings.
        /// </summary>
        public ArrayListDataSet MenuCommands
        {
            get { return menuCommands; }
        }

        //
        // Settings, kept in the app store
        //
        public Choice GallerySize { get; private set; }
        public Choice GallerySort { get; private set; }
        public Choice GalleryOrder { get; private set; }
        public Choice ParentalControl { get; private set; }
        public Choice MaximumRating { get; private set; }
        public Choice Thumbnails { get; private set; }
        public Choice Player { get; private set; }
        public Choice StreamBitrate { get; private set; }
        public Choice DownloadBitrate { get; private set; }
        public Choice ExtenderTimeoutSetting { get; private set; }

        public bool ShowThumbnail
        {
            get { return Thumbnails.ChosenIndex == 1; }
        }

        public bool UseSLPlayer
        {
            get { return Player.ChosenIndex == 1; }
        }

        public int MaxStreamBandwidth
        {
            get { return Convert.ToInt32(((string)StreamBitrate.Chosen).Split(' ')[0]); }
        }

        public int MaxDownloadBandwidth
        {
            get { return Convert.ToInt32(((string)DownloadBitrate.Chosen).Split(' ')[0]); }
        }

        /// <summary>
        /// The port of the download service's streaming proxy; its default is the service's.
        /// </summary>
        public int GetStreamingPort
        {
            get { return Convert.ToInt32(GetApplicationStorageValue("StreamingPort", 8090)); }
        }

        /// <summary>
        /// Where downloads are saved, ending with a separator: by default the NetFlix folder of the
        /// common videos folder, which the download service serves /downloads/ from.
        /// </summary>
        public string VideosDirectory
        {
            get { return (string)GetApplicationStorageValue("VideosDirectory", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos), "NetFlix") + Path.DirectorySeparatorChar); }
        }

        public string ImagesDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath), "Images") + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// True when the rating is at or below the highest rating allowed.
        /// </summary>
        public bool IsMovieAllowed(string mpaaRating, string genre)
        {
            int level = Array.FindIndex(RatingLevels, ratings => Array.IndexOf(ratings, mpaaRating) >= 0);
            return level >= 0 && level <= MaximumRating.ChosenIndex;
        }

        //
        // Download service
        //
        internal DownloadProxy DownloadProxy
        {
            get
            {
                if (downloadProxy == null)
                {
                    try
                    {
                        downloadProxy = new DownloadProxy();
                    }
                    catch (Exception)
                    {
                        // The download service is not installed or cannot be reached.
                    }
                }
                return downloadProxy;
            }
        }

        public bool IsDownloadProxyAvailable()
        {
            return DownloadProxy != null;
        }

        public void ResetDownloadProxy()
        {
            downloadProxy = null;
        }

        public ApplicationExperience GetExperienceFromId(int id)
        {
            foreach (ApplicationExperience experience in categoryMenu.Categories.Options)
            {
                if (experience.Id == id)
                {
                    return experience;
                }
            }
            return null;
        }

        //
        // Pages
        //
        public void GoToLoadingPage()
        {
            GoToPage("Loading", null);
            IsBusy = true;
            DeferredInvokeOnWorkerThread(SignIn, SignInComplete, null);
        }

        /// <summary>
        /// Runs on a worker: signs in with the stored sign-in and builds the genre tree.
        /// </summary>
        private void SignIn(object args)
        {
            signInError = null;
            string user = (string)GetApplicationStorageValue("LoginUsername", String.Empty);
            string password = (string)GetApplicationStorageValue("LoginPassword", String.Empty);
            if (user == String.Empty || password == String.Empty)
            {
                signInError = "No NetFlix sign-in is stored. Enter it in the settings.";
                return;
            }

            try
            {
                netFlixSession = new NetFlixSession(user, Encryption64.DecryptString(password), true);
                username = user;
            }
            catch (LoginFailedException e)
            {
                signInError = e.Message;
                return;
            }
            catch (ArgumentException e)
            {
                signInError = e.Message;
                return;
            }

            ArrayList checkedGenres = (ArrayList)GetApplicationStorageValue("GenreFilters", new ArrayList());
            genreTreeView.ChildNodes.Clear();
            foreach (Genre root in netFlixSession.GenreList)
            {
                if (root.ParentID == 0)
                {
                    GenreTreeNode rootNode = CreateGenreNode(root, checkedGenres, 0);
                    foreach (Genre child in netFlixSession.GenreList)
                    {
                        if (child.ParentID == root.ID)
                        {
                            rootNode.ChildNodes.Add(CreateGenreNode(child, checkedGenres, 1));
                        }
                    }
                    rootNode.HasChildNodes = rootNode.ChildNodes.Count > 0;
                    genreTreeView.ChildNodes.Add(rootNode);
                }
            }
        }

        private GenreTreeNode CreateGenreNode(Genre genre, ArrayList checkedGenres, int level)
        {
            GenreTreeNode node = new GenreTreeNode(genre.Name, genre.ID, genre.ID_Text, genreTreeView);
            node.Level = level;
            node.Checked.Value = checkedGenres.Contains(genre.ID);
            node.Checked.ChosenChanged += delegate(object sender, EventArgs e)
            {
                ArrayList genres = (ArrayList)GetApplicationStorageValue("GenreFilters", new ArrayList());
                genres.Remove(node.ID);
                if (node.Checked.Value)
                {
                    genres.Add(node.ID);
                }
                applicationStorage["GenreFilters"] = genres;
            };
            return node;
        }

        /// <summary>
        /// Back on the application thread: shows the menu, or tells why the sign-in failed.
        /// </summary>
        private void SignInComplete(object args)
        {
            IsBusy = false;
            if (signInError != null)
            {
                MessageBox(signInError, "NetFlix");
                GoToSettings();
                return;
            }

            categoryMenu = new MenuCategory();
            ArrayListDataSet categories = new ArrayListDataSet(categoryMenu);
            foreach (NetFlixMovieTypes movieType in Enum.GetValues(typeof(NetFlixMovieTypes)))
            {
                NetFlixMovie experience = new NetFlixMovie(movieType);
                experience.Id = categories.Count;
                categories.Add(experience);
            }
            categoryMenu.ActiveCategoryChanged += delegate(object sender, EventArgs e)
            {
                ApplicationExperience experience = (ApplicationExperience)categoryMenu.Categories.Chosen;
                categoryMenu.Page = (GalleryPage)experience.CreateContentPage();
            };
            categoryMenu.Categories = new Choice(categoryMenu, null, categories);
            GoToPage("Menu", categoryMenu);
        }

        /// <summary>
        /// One command for each setting: a choice steps to its next option; the videos folder and
        /// the genre filters open their trees; the sign-in opens a text entry and signs in again.
        /// </summary>
        public void GoToSettings()
        {
            SettingsPage page = new SettingsPage();
            page.Title = "Settings";
            page.Commands = new ArrayListDataSet(page);
            foreach (Choice setting in new[] { GallerySize, GallerySort, GalleryOrder, ParentalControl, MaximumRating, Thumbnails, Player, StreamBitrate, DownloadBitrate, ExtenderTimeoutSetting })
            {
                Choice choice = setting;
                AddSettingsCommand(page, choice.Description + ": " + choice.Chosen, delegate(SettingsCommand command)
                {
                    choice.NextValue(true);
                    command.Description = choice.Description + ": " + choice.Chosen;
                });
            }
            AddSettingsCommand(page, "Videos folder: " + VideosDirectory, delegate(SettingsCommand command)
            {
                TreeView folders = new TreeView();
                foreach (string drive in Directory.GetLogicalDrives())
                {
                    folders.ChildNodes.Add(new DirectoryTreeNode(drive, drive, folders));
                }
                folders.CheckedNodeChanged += delegate(object sender, TreeNodeEventArgs e)
                {
                    string folder = ((DirectoryTreeNode)e.Node).FullPath;
                    applicationStorage["VideosDirectory"] = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
                    command.Description = "Videos folder: " + VideosDirectory;
                };
                GoToPage("Tree", folders);
            });
            AddSettingsCommand(page, "Genre filters", delegate(SettingsCommand command) { GoToPage("Tree", genreTreeView); });
            AddSettingsCommand(page, "Sign-in name: " + GetApplicationStorageValue("LoginUsername", String.Empty), delegate(SettingsCommand command)
            {
                GoToTextEntry("Sign-in name", false, delegate(string value)
                {
                    applicationStorage["LoginUsername"] = value;
                    GoToLoadingPage();
                });
            });
            AddSettingsCommand(page, "Password", delegate(SettingsCommand command)
            {
                GoToTextEntry("Password", true, delegate(string value)
                {
                    applicationStorage["LoginPassword"] = Encryption64.EncryptString(value);
                    GoToLoadingPage();
                });
            });
            GoToPage("Settings", page);
        }

        private void AddSettingsCommand(SettingsPage page, string description, Action<SettingsCommand> invoked)
        {
            SettingsCommand command = new SettingsCommand(page, description);
            command.Invoked += delegate(object sender, EventArgs e) { invoked(command); };
            page.Commands.Add(command);
        }

        private void GoToTextEntry(string prompt, bool password, Action<string> submitted)
        {
            EditableText text = new EditableText(this, prompt);
            text.Password = password;
            text.Submitted += delegate(object sender, EventArgs e) { submitted(text.Value); };
            GoToPage("TextEntry", text);
        }

        /// <summary>
        /// Searches the chosen category, when it allows it, and lists the titles found.
        /// </summary>
        public void GoToSearch()
        {
            ApplicationExperience experience = (ApplicationExperience)categoryMenu.Categories.Chosen;
            if (!experience.AllowSearch())
            {
                MessageBox("Search is not available in " + experience.Description + ".", "Search");
                return;
            }
            GoToTextEntry("Search " + experience.Description, false, delegate(string value)
            {
                ContentPage results = new ContentPage();
                results.Title = value;
                results.Content = new ArrayListDataSet(results);
                GoToPage("Search", results);
                DeferredInvokeOnWorkerThread(delegate(object args)
                {
                    experience.Search(value, delegate(object context, Movie movie)
                    {
                        if (movie != null)
                        {
                            DeferredInvoke(delegate(object item) { results.Content.Add(experience.CreateSearchResult(movie)); }, null, TimeSpan.Zero);
                        }
                        return true;
                    }, results);
                }, delegate(object args) { }, null);
            });
        }

        /// <summary>
        /// The active downloads, with their progress.
        /// </summary>
        public void GoToDownloads()
        {
            DownloadsPage page = new DownloadsPage();
            page.Title = "Downloads";
            ArrayListDataSet filters = new ArrayListDataSet(page);
            filters.Add(new DownloadFilter(page, "Active downloads", activeDownloads));
            page.Filters = new Choice(page, null, filters);
            GoToPage("Downloads", page);
        }

        public void GoToDetails(DetailsPage page)
        {
            GoToPage("Details", page);
        }

        public void GoToEpisodes(EpisodePage page)
        {
            GoToPage("Episodes", page);
        }

        /// <summary>
        /// Opens the site's player page for the title in the host.
        /// </summary>
        public void GoToSLPlayer(long movieId)
        {
            MediaCenterEnvironment.NavigateToPage(PageId.ExtensibilityUrl, "http://www.netflix.com/WiPlayer?movieid=" + movieId);
        }

        public void BringToForeground()
        {
            host.ApplicationContext.ReturnToApplication();
        }

        private void GoToPage(string view, ModelItem page)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties["Application"] = this;
            if (page != null)
            {
                properties["Page"] = page;
            }
            session.GoToPage(ViewAddress + view, properties);
        }

        //
        // Dialogs
        //
        public DialogResult MessageBox(string text, string caption)
        {
            return MessageBox(text, caption, 0, true, DialogButtons.Ok);
        }

        public DialogResult MessageBox(string text, string caption, int timeoutSeconds)
        {
            return MessageBox(text, caption, timeoutSeconds, true, DialogButtons.Ok);
        }

        /// <summary>
        /// Shows the host's dialog with the given buttons; without a host it answers None.
        /// </summary>
        public DialogResult MessageBox(string text, string caption, int timeoutSeconds, bool modal, params DialogButtons[] buttons)
        {
            if (MediaCenterEnvironment == null)
            {
                return DialogResult.None;
            }
            DialogButtons shown = DialogButtons.None;
            foreach (DialogButtons button in buttons)
            {
                shown |= button;
            }
            return MediaCenterEnvironment.Dialog(text, caption, shown, timeoutSeconds, modal);
        }

        //
        // Extender setup
        //
        /// <summary>
        /// Starts the setup program found beside the add-in; once it exits, onComplete gets a
        /// CompleteHandlerArgs on the application thread.
        /// </summary>
        public void SetupExtenderPlayer(DeferredHandler onComplete, object args)
        {
            Match timeout = Regex.Match((string)ExtenderTimeoutSetting.Chosen, @"(\d+)(s|m)");
            int seconds = Convert.ToInt32(timeout.Groups[1].Value) * (timeout.Groups[2].Value == "m" ? 60 : 1);

            Process process = new Process();
            // CodeBase, not Location: a shadow-copied add-in still finds the program it came with.
            string addInFolder = Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath);
            process.StartInfo = new ProcessStartInfo(Path.Combine(addInFolder, "vmcExtenderSetup.exe"), seconds.ToString());
            process.StartInfo.UseShellExecute = false;
            process.EnableRaisingEvents = true;
            process.Exited += delegate(object sender, EventArgs e)
            {
                DeferredInvoke(onComplete, new CompleteHandlerArgs(process, args), TimeSpan.Zero);
            };
            process.Start();
        }

        public void SetupExtenderPlayerComplete(object args)
        {
            ExtenderSetupResult.ErrorCode code = (ExtenderSetupResult.ErrorCode)((CompleteHandlerArgs)args).process.ExitCode;
            MessageBox(StringUtilities.DePascalCase(code.ToString()), Resources.ExtenderSetup_Title);
        }

        public void Uninitialize()
        {
            if (netFlixSession != null)
            {
                netFlixSession.LogOff();
            }
        }

        //
        // Storage
        //
        /// <summary>
        /// Looked up as the setup program does: a value in the app store wins, then the registry
        /// value, then defaultValue.
        /// </summary>
        private object GetApplicationStorageValue(string key, object defaultValue)
        {
            object registryValue = null;
            try
            {
                registryValue = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Telvalio\vmcNetFlix", key, null);
            }
            catch (Exception)
            {
                // fall back to the app store
            }
            if (applicationStorage.Contains(key))
            {
                return applicationStorage[key];
            }
            return registryValue ?? defaultValue;
        }

        private Choice CreateSetting(string key, string description, string[] options, int defaultIndex)
        {
            Choice setting = new Choice(this, description, new ArrayListDataSet(this));
            foreach (string option in options)
            {
                setting.Options.Add(option);
            }
            setting.ChosenIndex = Convert.ToInt32(GetApplicationStorageValue(key, defaultIndex));
            setting.ChosenChanged += delegate(object sender, EventArgs e)
            {
                applicationStorage[key] = setting.ChosenIndex;
            };
            return setting;
        }

        /// <summary>
        /// Notifies listeners if the value of the specified object has changed. This method is thread safe.
        /// </summary>
        /// <param name="Val">Object whose value has changed.</param>
        internal void FPC(Object Val)
        {
            string propertyValue = (string)Val;
            if (IsApplicationThread)
            {
                FirePropertyChanged(propertyValue);
            }
            else
            {
                DeferredInvoke(new DeferredHandler(FPC), propertyValue, TimeSpan.FromTicks(1));
            }
        }
    }
}
