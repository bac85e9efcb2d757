// Stand-in for the media-centre host's hosting API (Microsoft.MediaCenter.Hosting): the add-in
// interfaces, the host object an add-in is launched with, and page sessions that record the
// page (an MCML view named by a resx:// address) and the properties each page is sent to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class ApplicationContext
    {
        private readonly MediaCenterEnvironment environment;

        internal ApplicationContext(MediaCenterEnvironment environment)
        {
            this.environment = environment;
        }

        public void ReturnToApplication()
        {
            environment.Record("Return to the application");
        }
    }

    public class AddInHost
    {
        private readonly List<IAddInModule> modules = new List<IAddInModule>();

        public AddInHost()
        {
            MediaCenterEnvironment = new MediaCenterEnvironment(this);
            ApplicationContext = new ApplicationContext(MediaCenterEnvironment);
        }

        public MediaCenterEnvironment MediaCenterEnvironment { get; private set; }

        public ApplicationContext ApplicationContext { get; private set; }

        /// <summary>
        /// The host's part: initializes the add-in and launches it.
        /// </summary>
        public void Launch(IAddInEntryPoint addIn)
        {
            IAddInModule module = addIn as IAddInModule;
            if (module != null)
            {
                module.Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
                modules.Add(module);
            }
            addIn.Launch(this);
        }

        /// <summary>
        /// The host's part when it closes: unloads every add-in it launched.
        /// </summary>
        public void Close()
        {
            foreach (IAddInModule module in modules)
            {
                module.Uninitialize();
            }
            modules.Clear();
        }
    }

    public class PageSession
    {
        /// <summary>
        /// Raised on each page a session is sent to.
        /// </summary>
        public static event Action<PageSession> PageLoaded;

        /// <summary>
        /// The session that last loaded a page.
        /// </summary>
        public static PageSession Current { get; private set; }

        public string CurrentSource { get; private set; }

        public IDictionary<string, object> CurrentProperties { get; private set; }

        public virtual void GoToPage(string source, IDictionary<string, object> uiProperties)
        {
            LoadPage(source, null, uiProperties);
        }

        /// <summary>
        /// Loads the view at resx://assembly/resource-class/name and fails when it is missing.
        /// </summary>
        protected void LoadPage(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
        {
            Match address = Regex.Match(source, "^resx://(?<assembly>[^/]+)/(?<resources>[^/]+)/(?<name>[^/]+)$");
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == address.Groups["assembly"].Value);
            if (!address.Success || assembly == null || new ResourceManager(address.Groups["resources"].Value, assembly).GetObject(address.Groups["name"].Value) == null)
            {
                throw new ArgumentException("There is no view at " + source);
            }
            CurrentSource = source;
            CurrentProperties = uiProperties ?? new Dictionary<string, object>();
            Current = this;
            if (PageLoaded != null)
            {
                PageLoaded(this);
            }
        }
    }

    public class HistoryOrientedPageSession : PageSession
    {
        private readonly Stack<KeyValuePair<string, IDictionary<string, object>>> history = new Stack<KeyValuePair<string, IDictionary<string, object>>>();

        public override void GoToPage(string source, IDictionary<string, object> uiProperties)
        {
            if (CurrentSource != null)
            {
                history.Push(new KeyValuePair<string, IDictionary<string, object>>(CurrentSource, CurrentProperties));
            }
            base.GoToPage(source, uiProperties);
        }

        public void BackPage()
        {
            if (history.Count > 0)
            {
                KeyValuePair<string, IDictionary<string, object>> page = history.Pop();
                LoadPage(page.Key, null, page.Value);
            }
        }
    }
}
