using System;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
    /// <summary>
    /// The items the galleries, filter lists and details pages are built from.
    /// </summary>
    public class DataSetHelpers
    {
        /// <summary>
        /// Appends value to a comma-separated list, e.g. "Ann Lee" then "Tom Reyes" gives
        /// "Ann Lee, Tom Reyes".
        /// </summary>
        public static void AppendCommaSeparatedValue(ref string list, string value)
        {
            list = String.IsNullOrEmpty(list) ? value : list + ", " + value;
        }

        /// <summary>
        /// A gallery tile; invoking it opens the title's details.
        /// </summary>
        public class GalleryItem : Command
        {
            private long itemId;
            private string title;
            private Image image;
            private string metadata;
            private string summary;
            private int year;
            private string stars;

            public long ItemId
            {
                get { return itemId; }
                set
                {
                    if (itemId != value)
                    {
                        itemId = value;
                        FPC("ItemId");
                    }
                }
            }

            public string Title
            {
                get { return title; }
                set
                {
                    if (title != value)
                    {
                        title = value;
                        FPC("Title");
                    }
                }
            }

            public Image Image
            {
                get { return image; }
                set
                {
                    if (image != value)
                    {
                        image = value;
                        FPC("Image");
                    }
                }
            }

            public string Metadata
            {
                get { return metadata; }
                set
                {
                    if (metadata != value)
                    {
                        metadata = value;
                        FPC("Metadata");
                    }
                }
            }

            public string Summary
            {
                get { return summary; }
                set
                {
                    if (summary != value)
                    {
                        summary = value;
                        FPC("Summary");
                    }
                }
            }

            public int Year
            {
                get { return year; }
                set
                {
                    if (year != value)
                    {
                        year = value;
                        FPC("Year");
                    }
                }
            }

            /// <summary>
            /// The average rating as text, e.g. "3.8", which sorts as text.
            /// </summary>
            public string Stars
            {
                get { return stars; }
                set
                {
                    if (stars != value)
                    {
                        stars = value;
                        FPC("Stars");
                    }
                }
            }

            /// <summary>
            /// Notifies listeners if the value of the specified object has changed. This method is thread safe.
            /// </summary>
            /// <param name="Val">Object whose value has changed.</param>
            internal void FPC(Object Val)
            {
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

        /// <summary>
        /// A gallery filter: a negative FilterId names one of the category's own lists, a positive
        /// one a genre, whose URL slug is FilterIdText.
        /// </summary>
        public class Filter : ModelItem
        {
            public Filter(IModelItemOwner owner, string description, int filterId, string filterIdText)
                : base(owner, description)
            {
                FilterId = filterId;
                FilterIdText = filterIdText;
            }

            public int FilterId { get; private set; }

            public string FilterIdText { get; private set; }
        }

        /// <summary>
        /// A command of a details page: Type holds the action, ItemId the title it acts on, and
        /// Value the preview address once known.
        /// </summary>
        public class DetailsCommand : Command
        {
            private object type;
            private string value;
            private long itemId;

            public DetailsCommand(IModelItemOwner owner, string description)
                : base(owner, description, null)
            {
            }

            public object Type
            {
                get { return type; }
                set
                {
                    type = value;
                    FPC("Type");
                }
            }

            public string Value
            {
                get { return value; }
                set
                {
                    if (this.value != value)
                    {
                        this.value = value;
                        FPC("Value");
                    }
                }
            }

            public long ItemId
            {
                get { return itemId; }
                set
                {
                    if (itemId != value)
                    {
                        itemId = value;
                        FPC("ItemId");
                    }
                }
            }

            /// <summary>
            /// Notifies listeners if the value of the specified object has changed. This method is thread safe.
            /// </summary>
            /// <param name="Val">Object whose value has changed.</param>
            internal void FPC(Object Val)
            {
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
}
