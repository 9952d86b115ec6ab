// Stand-in for the document-processing host's SDK (ValriNorExtraction.Settings): the datasets a rule can
// point at (word-list dictionaries and relational databases) and the host-wide collection that holds them.
using System;
using System.Collections.Concurrent;

namespace ValriNorExtraction.Settings
{
    public interface IDatabase
    {
        Guid Id { get; }
        string ConnectionString { get; }
    }

    [Serializable]
    public abstract class BaseDataset : IDatabase
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ConnectionString { get; set; }
    }

    [Serializable]
    public class Dictionary : BaseDataset
    {
    }

    [Serializable]
    public class RelationalDatabase : BaseDataset
    {
    }

    public static class DatabasesCollection
    {
        private static readonly ConcurrentDictionary<Guid, BaseDataset> items = new ConcurrentDictionary<Guid, BaseDataset>();

        public static BaseDataset GetItem(Guid id)
        {
            return items.TryGetValue(id, out var item) ? item : null;
        }

        /// <summary>
        /// With useExisting the item is registered only when its id is not known yet; otherwise it
        /// is given a new id and registered as a new item.
        /// </summary>
        public static void AddItemGlobal(BaseDataset item, bool useExisting)
        {
            if (useExisting)
            {
                items.TryAdd(item.Id, item);
                return;
            }
            item.Id = Guid.NewGuid();
            items[item.Id] = item;
        }

        public static void ReplaceItemGlobal(BaseDataset item)
        {
            items[item.Id] = item;
        }
    }
}
