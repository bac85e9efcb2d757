using System;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
	public class MenuCategory : ModelItem
	{
		/// <summary>
		/// Swaps the ChosenChanged subscription from the old Choice to the new one, so only the
		/// current categories raise ActiveCategoryChanged.
		/// </summary>
		public virtual Choice Categories
		{
            set
            {
                if (categories != value)
                {
                    if (categories != null)
                    {
                        categories.ChosenChanged -= new EventHandler(OnActiveCategoryChanged);
                    }
                    
                    categories = value;

                    if (categories != null)
                    {
                        categories.ChosenChanged += new EventHandler(OnActiveCategoryChanged);
                    }

                    // Raised on every assignment, including null.
                    OnActiveCategoryChanged(categories, EventArgs.Empty);

                    FPC("Categories");
                }
            }

            get
            {
                return this.categories;
            }
        }

        public event EventHandler ActiveCategoryChanged;
        protected virtual void OnActiveCategoryChanged(Object sender, EventArgs args)
        {
            if (ActiveCategoryChanged != null)
            {
                ActiveCategoryChanged(this, EventArgs.Empty);
            }
        }

		public GalleryPage Page
		{
			set
			{
				// Unlike the other setters, this one notifies even when the same page is assigned
				// again.
				this.page = value;

				FPC("Page");
			}
			get
			{
				return page;
			}
		}

        /// <summary>
        /// Notifies listeners if the value of the specified object has changed. This method is thread safe.
        /// </summary>
        /// <param name="Val">Object whose value has changed.</param>
        internal void FPC(Object Val)
        {
            // Thread rule: fire directly on the UI thread, otherwise defer to it.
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

		private Choice categories;
		private GalleryPage page;
	}
}
