using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using System.Threading;

namespace vmcNetFlix
{
    /// <summary>
    /// Add-in entry point.
    /// </summary>
    public class MyAddInStub : IAddInModule, IAddInEntryPoint
    {
        /// <summary>
        /// Kept for the life of the process, so that the name stays taken.
        /// </summary>
        static Mutex Single;

        /// <summary>
        /// Called when module is loaded
        /// </summary>
        /// <param name="appInfo">Each item in this dictionary contains the name and
        /// the object associated with the corresponding manifest data.</param>
        /// <param name="entryPointInfo">Each item in this dictionary contains the name and
        /// the object associated with the corresponding manifest data for the
        /// current application entry point.</param>
        public void Initialize(Dictionary<String, Object> appInfo,
            Dictionary<String, Object> entryPointInfo)
        {
        }

        /// <summary>
        /// Called when module is unloaded.
        /// </summary>
        public void Uninitialize()
        {
        }

        /// <summary>
        /// Called when application starts.
        /// </summary>
        /// <param name="host">Used to access information about the application host.</param>
        public void Launch(AddInHost host)
        {
            // The named mutex is requested already owned. CreatedNew is false when a mutex with
            // this name already exists, so a second launch returns to the running application
            // instead of opening another copy.
            bool CreatedNew;
            Single = new Mutex(true, "A1A51CB7-8917-488b-BA17-F2131828DB7B", out CreatedNew);
            if (!CreatedNew)
            {
                host.ApplicationContext.ReturnToApplication();
                return;
            }
            // Hands off to a second entry point identified by these two GUIDs. The page session
            // and Application are built there, in MyAddInInstance.Launch.
            host.MediaCenterEnvironment.LaunchEntryPoint(new Guid("{733C3DD2-B581-4a26-B196-F2591E19DB81}"),
                                                             new Guid("{A030EED5-56A1-4bc1-A252-27C95C6AE04C}"), null);
        }
    }
    public class MyAddInInstance : IAddInModule, IAddInEntryPoint
    {
        /// <summary>
        /// Static so that Uninitialize can reach the objects created in Launch. Uninitialize
        /// expects Launch to have run first.
        /// </summary>
        static ExtendedHistoryOrientedPageSession s_session;
        static Application app;
        /// <summary>
        /// Called when module is loaded
        /// </summary>
        /// <param name="appInfo">Each item in this dictionary contains the name and
        /// the object associated with the corresponding manifest data.</param>
        /// <param name="entryPointInfo">Each item in this dictionary contains the name and
        /// the object associated with the corresponding manifest data for the
        /// current application entry point.</param>
        public void Initialize(Dictionary<String, Object> appInfo,
            Dictionary<String, Object> entryPointInfo)
        {
        }

        /// <summary>
        /// Called when module is unloaded.
        /// </summary>
        public void Uninitialize()
        {
            app.Uninitialize();
        }

        /// <summary>
        /// Called when application starts.
        /// </summary>
        /// <param name="host">Used to access information about the application host.</param>
        public void Launch(AddInHost host)
        {
            // The session must exist before the Application that is built around it.
            s_session = new ExtendedHistoryOrientedPageSession();
            app = new vmcNetFlix.Application(s_session, host);

            //  Navigate to the initial page.
            app.GoToLoadingPage();
        }
    }
}
