using System;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
    /// <summary>
    /// An entry of a TreeView: invoking it lists its children and makes it its tree's checked node.
    /// </summary>
    public class TreeNode : Command
    {
        private string title;
        private bool hasChildNodes;
        private ArrayListDataSet childNodes;
        private BooleanChoice checkedChoice;

        public TreeNode(string title)
        {
            this.title = title;
            childNodes = new ArrayListDataSet(this);
            checkedChoice = new BooleanChoice(this, title);
            Invoked += delegate(object sender, EventArgs e)
            {
                GetChildNodes();
                TreeView.CheckedNode = this;
            };
        }

        public string Title
        {
            get { return title; }
        }

        public TreeView TreeView { get; set; }

        public int Level { get; set; }

        public bool HasChildNodes
        {
            get { return hasChildNodes; }
            set
            {
                if (hasChildNodes != value)
                {
                    hasChildNodes = value;
                    FPC("HasChildNodes");
                }
            }
        }

        public ArrayListDataSet ChildNodes
        {
            get { return childNodes; }
        }

        public BooleanChoice Checked
        {
            get { return checkedChoice; }
        }

        /// <summary>
        /// Fills ChildNodes; a subclass that lists its children calls this last.
        /// </summary>
        public virtual void GetChildNodes()
        {
            FPC("ChildNodes");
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
