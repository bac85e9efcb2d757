// Stand-in for the media-centre host's environment (Microsoft.MediaCenter): it records what the
// add-in asks of the host (media played, dialogs, pages opened) and tells it to the host through
// Recorded. Dialogs are answered with a preset answer; played media reports Playing.
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;

namespace Microsoft.MediaCenter
{
    public enum PlayState { Undefined, Stopped, Paused, Playing, Buffering, Finished, Maximized }

    public enum MediaType { Audio, Video, Dvd, TV }

    public enum DialogResult { None, OK, Cancel, Yes, No, Retry, Timeout }

    [Flags]
    public enum DialogButtons { None = 0, Ok = 1, Cancel = 2, Yes = 4, No = 8, Retry = 16 }

    public enum PageId { ExtensibilityUrl }

    public class MediaTransport
    {
        public PlayState PlayState { get; set; }
    }

    public class MediaExperience
    {
        public MediaExperience()
        {
            Transport = new MediaTransport();
        }

        public MediaTransport Transport { get; private set; }

        public bool FullScreen { get; private set; }

        public void GoToFullScreen()
        {
            FullScreen = true;
        }
    }

    public class MediaCenterEnvironment
    {
        private readonly AddInHost host;
        private readonly Dictionary<Guid, Type> entryPoints = new Dictionary<Guid, Type>();

        public MediaCenterEnvironment(AddInHost host)
        {
            this.host = host;
            DialogAnswer = DialogResult.Yes;
        }

        /// <summary>
        /// Raised with a line for each thing the add-in asks of the host.
        /// </summary>
        public event Action<string> Recorded;

        /// <summary>
        /// The answer every question dialog gets.
        /// </summary>
        public DialogResult DialogAnswer { get; set; }

        public MediaExperience MediaExperience { get; private set; }

        public bool PlayMedia(MediaType type, object media, bool addToQueue)
        {
            MediaExperience = new MediaExperience();
            MediaExperience.Transport.PlayState = PlayState.Playing;
            Record("Play " + type + ": " + media);
            return true;
        }

        public DialogResult Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
        {
            Record("Dialog [" + caption + "] " + text + " (" + buttons + ")");
            return buttons == DialogButtons.Ok ? DialogResult.OK : DialogAnswer;
        }

        public bool NavigateToPage(PageId pageId, object parameters)
        {
            Record("Navigate " + pageId + ": " + parameters);
            return true;
        }

        /// <summary>
        /// The host's part: the add-in class that an entry point names.
        /// </summary>
        public void RegisterEntryPoint(Guid applicationId, Guid entryPointId, Type addIn)
        {
            entryPoints[entryPointId] = addIn;
        }

        public bool LaunchEntryPoint(Guid applicationId, Guid entryPointId, object data)
        {
            Type addIn;
            if (!entryPoints.TryGetValue(entryPointId, out addIn))
            {
                return false;
            }
            Record("Launch " + addIn.FullName);
            host.Launch((IAddInEntryPoint)Activator.CreateInstance(addIn));
            return true;
        }

        internal void Record(string line)
        {
            if (Recorded != null)
            {
                Recorded(line);
            }
        }
    }
}
