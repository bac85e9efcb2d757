// Stand-in for the media-centre host's model classes (Microsoft.MediaCenter.UI): the bindable
// items, commands, choices and lists an add-in hands to its views. Only the members the add-in
// calls, plus what the stand-in host needs to invoke and choose; nothing is rendered.
using System;
using System.Collections;
using System.ComponentModel;

namespace Microsoft.MediaCenter.UI
{
    public delegate void DeferredHandler(object args);

    public delegate void RequestSlowDataHandler(VirtualList list, int index);

    public delegate int ItemCountHandler(VirtualList list);

    public interface IModelItemOwner
    {
    }

    public class ModelItem : IModelItemOwner, INotifyPropertyChanged
    {
        private string description;

        public ModelItem()
        {
        }

        public ModelItem(IModelItemOwner owner)
        {
            Owner = owner;
        }

        public ModelItem(IModelItemOwner owner, string description)
        {
            Owner = owner;
            this.description = description;
        }

        public IModelItemOwner Owner { get; private set; }

        public string Description
        {
            get { return description; }
            set
            {
                if (description != value)
                {
                    description = value;
                    FirePropertyChanged("Description");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void FirePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }

    public class Command : ModelItem
    {
        public Command()
        {
        }

        public Command(IModelItemOwner owner) : base(owner)
        {
        }

        public Command(IModelItemOwner owner, string description, EventHandler invokedHandler) : base(owner, description)
        {
            if (invokedHandler != null)
            {
                Invoked += invokedHandler;
            }
        }

        public event EventHandler Invoked;

        /// <summary>
        /// What the view does when its button is clicked.
        /// </summary>
        public void Invoke()
        {
            if (Invoked != null)
            {
                Invoked(this, EventArgs.Empty);
            }
        }
    }

    public class Choice : ModelItem
    {
        private int chosenIndex;

        public Choice()
        {
        }

        public Choice(IModelItemOwner owner, string description, IList options) : base(owner, description)
        {
            Options = options;
        }

        public IList Options { get; set; }

        public event EventHandler ChosenChanged;

        public int ChosenIndex
        {
            get { return chosenIndex; }
            set
            {
                if (chosenIndex != value)
                {
                    chosenIndex = value;
                    FirePropertyChanged("Chosen");
                    if (ChosenChanged != null)
                    {
                        ChosenChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public object Chosen
        {
            get { return Options != null && chosenIndex < Options.Count ? Options[chosenIndex] : null; }
            set { ChosenIndex = Options.IndexOf(value); }
        }

        /// <summary>
        /// The first option.
        /// </summary>
        public object Default
        {
            get { return Options != null && Options.Count > 0 ? Options[0] : null; }
        }

        public void NextValue(bool wrap)
        {
            if (chosenIndex + 1 < Options.Count)
            {
                ChosenIndex = chosenIndex + 1;
            }
            else if (wrap)
            {
                ChosenIndex = 0;
            }
        }
    }

    public class BooleanChoice : Choice
    {
        public BooleanChoice(IModelItemOwner owner, string description) : base(owner, description, new ArrayList { false, true })
        {
        }

        public bool Value
        {
            get { return ChosenIndex == 1; }
            set { ChosenIndex = value ? 1 : 0; }
        }
    }

    /// <summary>
    /// Text the user types; the host sets Value and submits it.
    /// </summary>
    public class EditableText : ModelItem
    {
        private string value;

        public EditableText(IModelItemOwner owner, string description) : base(owner, description)
        {
        }

        public string Value
        {
            get { return value; }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    FirePropertyChanged("Value");
                }
            }
        }

        public bool Password { get; set; }

        public event EventHandler Submitted;

        public void Submit()
        {
            if (Submitted != null)
            {
                Submitted(this, EventArgs.Empty);
            }
        }
    }

    public class ListDataSet : ModelItem, IList
    {
        private readonly ArrayList items = new ArrayList();

        public ListDataSet()
        {
        }

        public ListDataSet(IModelItemOwner owner) : base(owner)
        {
        }

        public object this[int index]
        {
            get { return items[index]; }
            set
            {
                items[index] = value;
                FirePropertyChanged("Count");
            }
        }

        public int Count { get { return items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public bool IsFixedSize { get { return false; } }
        public object SyncRoot { get { return items.SyncRoot; } }
        public bool IsSynchronized { get { return false; } }

        public int Add(object value)
        {
            int index = items.Add(value);
            FirePropertyChanged("Count");
            return index;
        }

        public void Insert(int index, object value)
        {
            items.Insert(index, value);
            FirePropertyChanged("Count");
        }

        public void Remove(object value)
        {
            items.Remove(value);
            FirePropertyChanged("Count");
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
            FirePropertyChanged("Count");
        }

        public void Clear()
        {
            items.Clear();
            FirePropertyChanged("Count");
        }

        public bool Contains(object value) { return items.Contains(value); }
        public int IndexOf(object value) { return items.IndexOf(value); }
        public void CopyTo(Array array, int index) { items.CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ArrayListDataSet : ListDataSet
    {
        public ArrayListDataSet()
        {
        }

        public ArrayListDataSet(IModelItemOwner owner) : base(owner)
        {
        }
    }

    /// <summary>
    /// A list whose items get their slow data filled in when the view first shows them.
    /// </summary>
    public class VirtualList : ListDataSet
    {
        public VirtualList(IModelItemOwner owner, ItemCountHandler countHandler) : base(owner)
        {
        }

        public bool EnableSlowDataRequests { get; set; }

        public RequestSlowDataHandler RequestSlowDataHandler { get; set; }

        /// <summary>
        /// What the view does when it first shows the item at index.
        /// </summary>
        public void RequestSlowData(int index)
        {
            if (EnableSlowDataRequests && RequestSlowDataHandler != null)
            {
                RequestSlowDataHandler(this, index);
            }
        }
    }
}
