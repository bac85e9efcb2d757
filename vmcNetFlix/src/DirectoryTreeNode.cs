using System;
using System.IO;
using Microsoft.MediaCenter.UI;

namespace vmcNetFlix
{
    /// <summary>
    /// Generic TreeNode representing a Directory in a Filesystem Tree.
    /// </summary>
    public class DirectoryTreeNode : TreeNode
    {
        /// <summary>
        /// The Path of the Directory represented by this TreeNode.
        /// </summary>
        public string FullPath
        {
            get { return _fullPath; }
            set 
            { 
                _fullPath = value;
                // Setting the path touches the file system at once. A missing directory gives
                // false rather than an exception, but access errors from GetDirectories reach the
                // caller.
                HasChildNodes = Directory.Exists(_fullPath) && Directory.GetDirectories(_fullPath).Length > 0; 
            }
        }
        private string _fullPath = string.Empty;

        /// <summary>
        /// Constructs a DirectoryTreeNode using the specified Title and FullPath.
        /// </summary>
        /// <param name="title">The Display Title of the TreeNode.</param>
        /// <param name="fullPath">The Full Path of the Directory to reference when populating the child nodes.</param>
        /// <param name="treeView">The parent TreeView control.</param>
        public DirectoryTreeNode(string title, string fullPath, TreeView treeView)
            : base(title)
        {
            FullPath = fullPath;
            this.TreeView = treeView;
            // Every node listens to the same TreeView. Checking one node therefore unchecks all
            // the others, giving a single selection.
            this.TreeView.CheckedNodeChanged += new EventHandler<TreeNodeEventArgs>(TreeView_OnCheckedNodeChanged);
        }

        public override void GetChildNodes()
        {
            // With an empty path, the existing children are kept and only the base call runs.
            if (!string.IsNullOrEmpty(FullPath))
            {
                ChildNodes.Clear();
                // This call is outside the try, so an unreadable FullPath throws out of this
                // method.
                string[] folders = Directory.GetDirectories(FullPath);
				foreach (string folder in folders)
				{
				    // An unreadable folder, a vanished drive or another IO error skips only that
				    // folder, not the whole listing.
				    try
				    {
						DirectoryTreeNode childNode = new DirectoryTreeNode(Path.GetFileName(folder), folder, this.TreeView);

						childNode.Level = Level + 1;
						childNode.TreeView = this.TreeView;
						this.TreeView.CheckedNodeChanged += new EventHandler<TreeNodeEventArgs>(TreeView_OnCheckedNodeChanged);
                        childNode.HasChildNodes = Directory.GetDirectories(childNode.FullPath).Length > 0;
                        ChildNodes.Add(childNode);
				    }
				    catch (UnauthorizedAccessException) { }
				    catch (DriveNotFoundException) { }
				    catch (IOException) { }
				}

                // Recomputed from the nodes actually added, so a folder whose subfolders were all
                // skipped shows no children.
                HasChildNodes = ChildNodes.Count > 0;
            }

            base.GetChildNodes();
        }

        public override string ToString()
        {
            return FullPath;
        }

        void TreeView_OnCheckedNodeChanged(object sender, TreeNodeEventArgs e)
        {
            // True only for the node carried in the event; every other node is unchecked.
            Checked.Value = e.Node == this;
        }
}
}
