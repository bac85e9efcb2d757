using System;
using System.Collections;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
    /// <summary>
    /// Settings Page
    /// </summary>
    public class SettingsPage : Microsoft.MediaCenter.UI.ModelItem
    {
        /// <summary>
        /// Settings page model. Every property change goes through FPC so that any thread may set
        /// it.
        /// </summary>
        private String title;
        private IList commands;
        public String Title
        {
            set
            {
                // Notifies only when the reference or value actually changes.
                if (title != value)
                {
                    title = value;
                    FPC("Title");
                }
            }
            get
            {
                return title;
            }
        }

        public IList Commands
        {
            get
            {
                return commands;
            }
            set
            {
                if (commands != value)
                {
                    commands = value;
                    FPC("Commands");
                }
            }
        }

        /// <summary>
        /// Notifies listeners if the value of the specified object has changed. This method is thread safe.
        /// </summary>
        /// <param name="Val">Object whose value has changed.</param>
        internal void FPC(Object Val)
        {
            // Val must be a property-name string. Typing it as object lets the method be passed as
            // a DeferredHandler.
            string propertyValue = (string)Val;
            if (Microsoft.MediaCenter.UI.Application.IsApplicationThread)
            {
                FirePropertyChanged(propertyValue);
            }
            else
            {
                // From a worker thread, the call is re-queued on the application thread, where it
                // fires the event once.
                Microsoft.MediaCenter.UI.Application.DeferredInvoke(new DeferredHandler(FPC), propertyValue, TimeSpan.FromTicks(1));
            }
        }
    }

    public class SettingsCommand : Command
    {
        /// <summary>
        /// No Invoked handler is attached here, so callers subscribe to Invoked themselves.
        /// </summary>
        public SettingsCommand(SettingsPage page, string description) : base(page, description, null)
        {
        }
    }
    

    public class ThumbnailCommand : Command
    {
        private Image image;
        private String metadata;
        private String summary;

        public ThumbnailCommand(IModelItemOwner owner) : base(owner) { }
        public ThumbnailCommand() : base() {}

        /// <summary>
        /// Title has no field of its own; it reads and writes the Command's Description.
        /// </summary>
        public String Title
        {
            set
            {
                // Compared against Description, so assigning the current description raises
                // nothing.
                if (Description != value)
                {
                    Description = value;
                    FPC("Title");
                }
            }
            get
            {
                return Description;
            }
        }

        public Image Image
        {
            set
            {
                if (image != value)
                {
                    image = value;
                    FPC("Image");
                }
            }
            get
            {
                return image;
            }
        }

        public String Metadata
        {
            set
            {
                if (metadata != value)
                {
                    metadata = value;
                    FPC("Metadata");
                }
            }
            get
            {
                return metadata;
            }
        }

        public String Summary
        {
            set
            {
                if (summary != value)
                {
                    summary = value;
                    FPC("Summary");
                }
            }
            get
            {
                return summary;
            }
        }

        /// <summary>
        /// Notifies listeners if the value of the specified object has changed. This method is thread safe.
        /// </summary>
        /// <param name="Val">Object whose value has changed.</param>
        internal void FPC(Object Val)
        {
            // Same thread rule as on the other models: fire directly on the UI thread, otherwise
            // defer to it.
            string propertyValue = (string)Val;
            if (Microsoft.MediaCenter.UI.Application.IsApplicationThread)
            {
                FirePropertyChanged(propertyValue);
            }
            else
            {
                Microsoft.MediaCenter.UI.Application.DeferredInvoke(new DeferredHandler(FPC), propertyValue, TimeSpan.FromTicks(1));
            }
        }
    }
}
