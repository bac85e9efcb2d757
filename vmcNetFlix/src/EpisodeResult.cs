/*
 * Command item describing one episode result: title, image, numeric ID, an untyped Type value, two
 * metadata lines and an optional playlist. Title has no field of its own and is stored in the base
 * command's Description. Every setter raises a change notification named after its property, and
 * only when the value changes. The notification goes through FPC so it fires on the application
 * thread.
 */
using System;
using System.Xml.Serialization;
using Common.Torteno.Utilities.NetFlixAPI;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace vmcNetFlix
{
  public class EpisodeResult : Command
  {
    public EpisodeResult()
      : base()
    {
    }
    public EpisodeResult(IModelItemOwner owner)
      : base(owner)
    {
    }
    /// <summary>
    /// Assigns the id field directly, so constructing with an ID raises no Id change notification.
    /// </summary>
    public EpisodeResult(IModelItemOwner owner, long id)
      : base(owner)
    {
      this.id = id;
    }
    /// <summary>
    /// Unlike the owner overloads, this one runs the base constructor without an owner.
    /// </summary>
    public EpisodeResult(long id)
    {
      this.id = id;
    }

    public String Title
    {
      get
      {
        return base.Description;
      }
      set
      {
        if (base.Description != value)
        {
          base.Description = value;
          FPC("Title");
        }
      }
    }

    private MoviePlaylist playlist;

    private Microsoft.MediaCenter.UI.Image image;
    public Microsoft.MediaCenter.UI.Image Image
    {
      get
      {
        return image;
      }
      set
      {
        if (image != value)
        {
          image = value;
          FPC("Image");
        }
      }
    }

    private long id;
    public long Id
    {
      get
      {
        return id;
      }
      set
      {
        if (id != value)
        {
          id = value;
          FPC("Id");
        }
      }
    }

    private object type;
    /// <summary>
    /// Compared by reference, so two separately boxed copies of the same value count as a change.
    /// </summary>
    public object Type
    {
      get
      {
        return type;
      }
      set
      {
        if (type != value)
        {
          type = value;
          FPC("Type");
        }
      }
    }

    private String metadata1;
    public String Metadata1
    {
      get
      {
        return metadata1;
      }
      set
      {
        if (metadata1 != value)
        {
          metadata1 = value;
          FPC("Metadata1");
        }
      }
    }

    private String metadata2;
    public String Metadata2
    {
      get
      {
        return metadata2;
      }
      set
      {
        if (metadata2 != value)
        {
          metadata2 = value;
          FPC("Metadata2");
        }
      }
    }

    public MoviePlaylist PlayList
    {
      get
      {
        return playlist;
      }
      set
      {
        if (playlist != value)
        {
          playlist = value;
          FPC("PlayList");
        }
      }
    }
    /// <summary>
    /// Same marshalling as the details page: off the application thread it defers itself by one
    /// tick, and it fires when re-entered on that thread.
    /// </summary>
    internal void FPC(object Val)
    {
      String s = (String)Val;
      if (Application.IsApplicationThread)
        base.FirePropertyChanged(s);
      else
        Application.DeferredInvoke(new DeferredHandler(this.FPC), s, new TimeSpan(1L));
    }
  }
}
