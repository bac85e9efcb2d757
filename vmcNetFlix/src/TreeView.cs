/*
 * Bindable tree model holding a list of child nodes and a single checked node. Change
 * notifications are routed to the application thread, and an event is raised when the checked node
 * changes.
 */
using System;
using System.Resources;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  public class TreeView : ModelItem
  {
    public event EventHandler<TreeNodeEventArgs> CheckedNodeChanged;

    private TreeNode _checkedNode = null;
    public TreeNode CheckedNode
    {
      get
      {
        // With nothing checked yet, the first child is returned and remembered without raising a
        // notification; with no children it stays null.
        if (_checkedNode == null && ChildNodes.Count > 0)
          _checkedNode = ChildNodes[0] as TreeNode;
        return _checkedNode;
      }
      set
      {
        if (_checkedNode != value)
        {
          _checkedNode = value;
          FPC("CheckedNode");
          // Passes the getter's result, so setting null while children exist reports the first
          // child.
          if (CheckedNodeChanged != null)
            CheckedNodeChanged(this, new TreeNodeEventArgs(CheckedNode));
        }
      }
    }

    private ArrayListDataSet _childNodes = new ArrayListDataSet();
    public ArrayListDataSet ChildNodes
    {
      get{return _childNodes;}
      set { _childNodes = value; }
    }

    internal void FPC(object Val)
    {
      String s = (String)Val;
      if (Application.IsApplicationThread)
        base.FirePropertyChanged(s);
      else
        Application.DeferredInvoke(new DeferredHandler(this.FPC), s, new TimeSpan(1L));
    }
  }

  internal delegate void AsyncChildNodeRequest(int level);
}
