using System;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
    /// <summary>
    /// A list entry for a search hit or an active download. A parent id of 0 means the title has
    /// no parent, and ParentId then falls back to Id, since the details are opened by ParentId.
    /// </summary>
    public class SearchResult : Command
    {
        private long id;
        private long parentId;
        private string title;
        private string type;
        private string metadata1;
        private string metadata2;
        private Image image;
        private float downloadProgress;

        public SearchResult(long id, long parentId)
        {
            this.id = id;
            this.parentId = parentId == 0 ? id : parentId;
        }

        public long Id
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    id = value;
                    FPC("Id");
                }
            }
        }

        public long ParentId
        {
            get { return parentId; }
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

        public string Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    type = value;
                    FPC("Type");
                }
            }
        }

        public string Metadata1
        {
            get { return metadata1; }
            set
            {
                if (metadata1 != value)
                {
                    metadata1 = value;
                    FPC("Metadata1");
                }
            }
        }

        public string Metadata2
        {
            get { return metadata2; }
            set
            {
                if (metadata2 != value)
                {
                    metadata2 = value;
                    FPC("Metadata2");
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

        /// <summary>
        /// The downloaded fraction, from 0 to 1.
        /// </summary>
        public float DownloadProgress
        {
            get { return downloadProgress; }
            set
            {
                if (downloadProgress != value)
                {
                    downloadProgress = value;
                    FPC("DownloadProgress");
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
