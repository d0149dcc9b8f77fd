using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Visualization.App;

/// <summary>
/// An observable collection whose content can be replaced as a whole with a single reset
/// notification instead of one notification per item.
/// </summary>
public class RangedObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (T item in items)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
