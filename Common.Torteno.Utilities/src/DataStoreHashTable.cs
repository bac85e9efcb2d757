using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Common.Utilities
{
    /// <summary>
    /// A Hashtable kept in a file: loaded when it is made, and saved again on every change. Keys and
    /// values must be serializable.
    /// </summary>
    public class DataStoreHashTable : Hashtable
    {
        private readonly string filePath;

        public DataStoreHashTable(string filePath)
        {
            this.filePath = filePath;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            if (File.Exists(filePath))
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    foreach (DictionaryEntry entry in (Hashtable)new BinaryFormatter().Deserialize(stream))
                    {
                        base.Add(entry.Key, entry.Value);
                    }
                }
            }
        }

        public override object this[object key]
        {
            get { return base[key]; }
            set
            {
                base[key] = value;
                Save();
            }
        }

        public override void Add(object key, object value)
        {
            base.Add(key, value);
            Save();
        }

        public override void Remove(object key)
        {
            base.Remove(key);
            Save();
        }

        public override void Clear()
        {
            base.Clear();
            Save();
        }

        private void Save()
        {
            using (FileStream stream = File.Create(filePath))
            {
                new BinaryFormatter().Serialize(stream, new Hashtable(this));
            }
        }
    }
}
