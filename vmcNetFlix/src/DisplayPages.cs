using System;
using Microsoft.MediaCenter.UI;
namespace vmcNetFlix
{
	/// <summary>
	/// Carries the node that became checked. Each DirectoryTreeNode compares it with itself to
	/// decide its own Checked value.
	/// </summary>
	public class TreeNodeEventArgs : EventArgs
	{
		private TreeNode _node;
		public TreeNodeEventArgs(TreeNode node)
		{
			Node = node;
		}

		public TreeNode Node
		{
			get { return _node; }
			set { _node = value; }
		}
	}

    /// <summary>
    /// Containing page of a gallery.
    /// </summary>
    public class GalleryPage : FilteredContentPage
    {
        /// <summary>
        /// Item size for gallery.
        /// </summary>
        public GalleryItemSize ItemSize {
            set{
                if (itemSize != value)
                {
                    itemSize = value;
                    FPC("ItemSize");
                }
            }
            get{
                return itemSize;
            }
        }
        //LIBRARY SORT OPTIONS
        public bool ManualSort = false;

        public GalleryItemSort ItemSort
        {
            get { return itemSort; }
            set 
            { 
                if (itemSort != value)
                {
                    itemSort = value;
                    FPC("ItemSort");
                }
            }
        }

        public GallerySortOrder ItemSortOrder
        {
            get { return itemSortOrder; }
            set 
            {
                if (itemSortOrder != value)
                {
                    itemSortOrder = value;
                    FPC("ItemSortOrder");
                }
            }
        }



        /// <summary>
        /// With ManualSort off, items are appended in arrival order and ItemSort has no effect.
        /// With it on, each insert keeps Content ordered, assuming it was already ordered the same
        /// way.
        /// </summary>
        public void AddContent(DataSetHelpers.GalleryItem item)
        {
            if (ManualSort)
            {
                switch (itemSort)
                {
                    case GalleryItemSort.Title:
                        AddContentByTitle(item);
                        break;
                    case GalleryItemSort.Year:
                        AddContentByYear(item);
                        break;
                    case GalleryItemSort.Stars:
                        AddContentByStars(item);
                        break;
                    case GalleryItemSort.None:
                        Content.Add(item);
                        break;
                    default:
                        Content.Add(item);
                        break;
                }
            }
            else
            {
                Content.Add(item);
            }
            
        }

        /// <summary>
        /// Strips one leading article, matched case-insensitively and only with its trailing space.
        /// For example, "The Matrix" becomes "Matrix" and "The A Team" becomes "A Team", while
        /// "Theater" is kept whole.
        /// </summary>
        public String MovieTitleForSort(String origMovieTitle)
        {
            String t = origMovieTitle;
            String[] prefixes = { "the ", "an ", "a " };
            foreach (String prefix in prefixes)
            {
                if (t.ToLower().StartsWith(prefix))
                {
                    t = t.Remove(0, prefix.Length);
                    break;
                }
            }
            return t;
        }

        public void AddContentByTitle(DataSetHelpers.GalleryItem item)
        {
            int i = 0;
            for (i = 0; i < Content.Count; i++)
            {
                DataSetHelpers.GalleryItem g1 = (DataSetHelpers.GalleryItem)Content[i];
                
                String s1 = MovieTitleForSort(item.Title.Trim());
                String s2 = MovieTitleForSort(g1.Title.Trim());
                if (itemSortOrder == GallerySortOrder.Descending)
                {
                    // The item is inserted before the first entry that must follow it. Equal keys
                    // do not trigger an insert, so equal titles keep their arrival order.
                    if (s1.CompareTo(s2) > 0)
                    {
                        Content.Insert(i, item);
                        break;
                    }
                }
                else
                {
                    if (s2.CompareTo(s1) > 0)
                    {
                        Content.Insert(i, item);
                        break;
                    }
                }
            }  //end for
            // After an insert, i is less than the new Count, so nothing is added twice. On an
            // empty list the loop is skipped, i is 0 and the item is appended.
            if (i >= Content.Count)  //if we got to the end, then we should add it to the end regardless
                Content.Add(item);
        }

        public void AddContentByYear(DataSetHelpers.GalleryItem item)
        {
            int i = 0;
            for (i = 0; i < Content.Count; i++)
            {
                DataSetHelpers.GalleryItem g1 = (DataSetHelpers.GalleryItem)Content[i];
                // Years compare as numbers. Ties go after existing equal years, as with titles.
                if (itemSortOrder == GallerySortOrder.Descending)
                {
                    if (item.Year > g1.Year)
                    {
                        Content.Insert(i, item);
                        break;
                    }
                }
                else
                {
                    if (g1.Year > item.Year)
                    {
                        Content.Insert(i, item);
                        break;
                    }
                }
            }

            if (i >= Content.Count)
                Content.Add(item);
        }

        public void AddContentByStars(DataSetHelpers.GalleryItem item)
        {
            int i = 0;
            for (i = 0; i < Content.Count; i++)
            {
                DataSetHelpers.GalleryItem g1 = (DataSetHelpers.GalleryItem)Content[i];
                if (itemSortOrder == GallerySortOrder.Descending)
                {
                    // Stars order is defined by the CompareTo of its own type. Ties keep arrival
                    // order.
                    if (item.Stars.CompareTo(g1.Stars) > 0)
                    {
                        Content.Insert(i, item);
                        break;
                    }
                }
                else
                {
                    if (g1.Stars.CompareTo(item.Stars) > 0)
                    {
                        Content.Insert(i, item);
                        break;
                    }
                }
            }

            if (i >= Content.Count)
                Content.Add(item);
        }
        /// <summary>
        /// Removes only the first item with this id. Nothing happens if none matches.
        /// </summary>
        public void DeleteByMovieID(long movieID)
        {
            int i = 0;
            for (i = 0; i < Content.Count; i++)
            {
                DataSetHelpers.GalleryItem g1 = (DataSetHelpers.GalleryItem)Content[i];
                if (g1.ItemId == movieID)
                {
                    Content.RemoveAt(i);
                    break;
                }
            }
        }
        /// <summary>
        /// Defaults: medium items, no sort, ascending.
        /// </summary>
        private GalleryItemSize itemSize = GalleryItemSize.Medium;
        private GalleryItemSort itemSort = GalleryItemSort.None;
        private GallerySortOrder itemSortOrder = GallerySortOrder.Ascending;
    }
}
