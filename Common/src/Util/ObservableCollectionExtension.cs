/*
 * Builds a new ObservableCollection holding the items of a given one that the predicate rejects,
 * leaving the source collection itself unchanged.
 */
using System.Collections.ObjectModel;

namespace Common.Util;

public static class ObservableCollectionExtension
{
    [Obsolete("Seems not to be used.")]
    public static ObservableCollection<T> RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> predicate)
    {
        var items = collection.ToList();
        var itemsToRemove = collection.Where(predicate).ToList();
        items.RemoveAll(i => itemsToRemove.Contains(i));
        collection = new ObservableCollection<T>(items);
        return collection;
    }
}
