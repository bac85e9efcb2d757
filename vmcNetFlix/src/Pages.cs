using System;
using System.Collections;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
    /// <summary>
    /// Containing page of a gallery.
    /// </summary>
    public class ContentPage : Microsoft.MediaCenter.UI.ModelItem
    {
        IList content;
        public IList Content
        {
            set
            {
                // Notifies only on a real change. Content is compared by reference, and the
                // strings by value.
                if (content != value)
                {
                    content = value;
                    FPC("Content");
                }
            }
            get
            {
                return content;
            }
        }

        /// <summary>
        /// Raises a Content change without replacing the list, for when items inside the same list
        /// have changed.
        /// </summary>
        public void FireContentEvent()
        {
            FPC("Content");
        }

        public string Title
        {
            set
            {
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

        public string Metadata {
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

        public string Summary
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
            // Val is typed object so the method fits DeferredHandler. It must be a property-name
            // string, or the cast throws.
            string propertyValue = (string)Val;
            if (Microsoft.MediaCenter.UI.Application.IsApplicationThread)
            {
                FirePropertyChanged(propertyValue);
            }
            else
            {
                // Off the UI thread, the same call is queued onto the application thread. There
                // IsApplicationThread is true, so the event fires exactly once.
                Microsoft.MediaCenter.UI.Application.DeferredInvoke(new DeferredHandler(FPC), propertyValue, TimeSpan.FromTicks(1));
            }
        }

        private String title = string.Empty;
        private String metadata = string.Empty;
        private String summary = string.Empty;
    }

    public class FilteredContentPage : ContentPage
    {
        public virtual Choice Filters
        {
            get { return filters; }
            set
            {
                if (filters != value)
                {
                    if (filters != null)
                    {
                        // Detach from the old Choice before the swap, so only the current filter
                        // set drives this page.
                        filters.ChosenChanged -= new EventHandler(OnActiveFilterChanged);
                    }
                    
                    filters = value;

                    if (filters != null)
                    {
                        filters.ChosenChanged += new EventHandler(OnActiveFilterChanged);
                    }

                    // Runs on every assignment, including null, so listeners always recompute from
                    // the new value.
                    OnActiveFilterChanged(filters, EventArgs.Empty);

                    FPC("Filters");
                }
            }
        }

        public event EventHandler ActiveFilterChanged;
        protected virtual void OnActiveFilterChanged(Object sender, EventArgs args)
        {
            if (ActiveFilterChanged != null)
            {
                ActiveFilterChanged(this, EventArgs.Empty);
            }
        }

        private Choice filters;
    }

    public class DownloadsPage : FilteredContentPage
    {
        protected override void OnActiveFilterChanged(Object sender, EventArgs args)
        {
            base.OnActiveFilterChanged(sender, args);

			// A null Filters leaves Content as it was.
			if (Filters == null)
			{
				return;
			}

			DownloadFilter filter = Filters.Chosen as DownloadFilter;
			if (filter == null)
			{
				// Every chosen item must be a DownloadFilter, since its Content becomes the page
				// content.
				throw new ArgumentException("Expect filters to be of type DownloadFilter");
			}

            Content = filter.Content;
        }
    }

	public class DownloadFilter : ModelItem
	{
		private ListDataSet content = null;

		/// <summary>
		/// No owner, no description and null content.
		/// </summary>
		public DownloadFilter()
			: this(null, null, null)
		{
		}

		public DownloadFilter(IModelItemOwner owner, string description, ListDataSet content)
			: base(owner, description)
		{
			this.content = content;
		}

		public ListDataSet Content
		{
			set
			{
				if (content != value)
				{
					content = value;
					FirePropertyChanged("Content");
				}
			}
			get
			{
				return content;
			}
		}
	}
}
