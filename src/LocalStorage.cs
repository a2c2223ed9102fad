/*
 * Static front over one shared DictionaryStorage bound to localStorage.dat, a relative path
 * resolved against the process's current directory. Every method except Commit creates the store
 * on first use, which loads the file; Commit before then does nothing, since nothing has changed.
 */
namespace RenlaRel
{
    class LocalStorage
    {
        static readonly string storageFilePath = "localStorage.dat";
        /// <summary>
        /// Created lazily by the first SetItem, GetItem, RemoveItem or Clear and kept for the rest
        /// of the process.
        /// </summary>
        static DictionaryStorage storage = null;

        public static void SetItem(string key, string value)
        {
            if (storage == null)
                storage = new DictionaryStorage(LocalStorage.storageFilePath);
            storage.SetItem(key, value);
        }

        public static void Commit()
        {
            if (storage != null)
                storage.Commit();
        }

        public static string GetItem(string key)
        {
            if (storage == null)
                storage = new DictionaryStorage(LocalStorage.storageFilePath);
            return storage.GetItem(key);
        }

        public static void RemoveItem(string key)
        {
            if (storage == null)
                storage = new DictionaryStorage(LocalStorage.storageFilePath);
            storage.RemoveItem(key);
        }

        public static void Clear()
        {
            if (storage == null)
                storage = new DictionaryStorage(LocalStorage.storageFilePath);
            storage.Clear();
        }
    }
}
