/*
 * Keeps a string-to-string map in memory and persists it to one binary file. The constructor reads
 * the whole file once; SetItem, RemoveItem and Clear change only the memory copy and set a dirty
 * flag, and Commit rewrites the file only while that flag is set. Load and Save share one layout:
 * an Int32 entry count, then for each entry a length-prefixed UTF-8 key, a bool saying whether a
 * value follows, and the value if it does. Changes made without a later Commit are not written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RenlaRel
{
    class DictionaryStorage
    {
        public string FilePath { get; private set; }
        /// <summary>
        /// Null only until Load runs; Load always leaves it non-null, so the public methods use it
        /// without checks.
        /// </summary>
        private Dictionary<string, string> data = null;
        /// <summary>
        /// Dirty flag: set by each change, cleared by Load and Save; Commit writes only while it is
        /// true.
        /// </summary>
        private bool changed = false;
        public DictionaryStorage(string filePath)
        {
            FilePath = filePath;
            Load();
        }
        private void Load ()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (FileStream fs = File.OpenRead(FilePath))
                    using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8))
                    {
                        Dictionary<string, string> loaded = new Dictionary<string, string>();
                        // The count read first drives the loop, so a file that ends before that
                        // many entries raises EndOfStreamException.
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; ++i)
                        {
                            string key = reader.ReadString();
                            // The bool marker lets null values survive a round trip: key "a" with
                            // a null value is stored as "a", false and nothing more.
                            string value = reader.ReadBoolean() ? reader.ReadString() : null;
                            loaded[key] = value;
                        }
                        // Assigned only after every entry is read, so a truncated or damaged file
                        // leaves no partial data and an empty dictionary is used instead.
                        data = loaded;
                    }
                }
            } catch (System.Exception ex) when (ex is EndOfStreamException || !(ex is IOException || ex is UnauthorizedAccessException))
            {
                // A file that can't be opened or read, such as one locked by another program, is
                // not taken for empty: the error is passed on, so no Commit overwrites it.
            }            
            // A missing file, or a read error caught above, both leave data null here and give an
            // empty store.
            if (data == null) data = new Dictionary<string, string>();
            changed = false;
        }

        private void Save()
        {
            // File.Create truncates any existing file, so the whole map is rewritten on each save
            // rather than appended.
            using (FileStream fs = File.Create(FilePath))
            using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
            {
                writer.Write(data.Count);
                foreach (KeyValuePair<string, string> item in data)
                {
                    writer.Write(item.Key);
                    writer.Write(item.Value != null);
                    if (item.Value != null) writer.Write(item.Value);
                }
            }
            changed = false;
        }

        public DictionaryStorage SetItem (string key, string value)
        {
            data[key] = value;
            changed = true;
            return this;
        }

        public DictionaryStorage Commit ()
        {
            if (changed) Save();
            return this;
        }

        public string GetItem (string key)
        {
            // A missing key and a key stored with a null value both return null, so callers can't
            // tell them apart.
            return data.ContainsKey(key) ? data[key] : null;
        }

        public DictionaryStorage RemoveItem (string key)
        {
            // The store is marked dirty only when the key existed, so removing an absent key
            // causes no write on Commit.
            if (data.ContainsKey(key))
            {
                data.Remove(key);
                changed = true;
            }
            return this;
        }

        public void Clear()
        {
            data.Clear();
            // Marked dirty even when already empty, so the next Commit writes a file whose count
            // is 0.
            changed = true;
        }
    }
}
