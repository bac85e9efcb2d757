/*
 * Tree node for a genre that carries a numeric ID and a text ID alongside its title. It attaches
 * itself to the given TreeView when constructed and shows its title when converted to text.
 */
using System;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  public class GenreTreeNode : TreeNode
  {
    public GenreTreeNode(String title, int id, String idText, TreeView treeView)
      : base(title)
    {
      ID = id;
      ID_Text = idText;
      this.TreeView = treeView;
    }

    private int _id;
    public int ID
    {
      get { return _id; }
      set { _id = value; }
    }

    private String _idText;
    public String ID_Text
    {
      get { return _idText; }
      set { _idText = value; }
    }
    public override string ToString()
    {
      return Title;
    }
  }
}
