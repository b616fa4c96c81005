using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Solsarel.Core.Collections;

/// <summary>
/// ObservableCollection that adds many items with one Reset notification instead of one per
/// item.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public RangeObservableCollection()
    {
    }

    public RangeObservableCollection(IEnumerable<T> items) : base(items)
    {
    }

    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        var added = false;
        foreach (var item in items)
        {
            Items.Add(item);
            added = true;
        }

        if (!added)
            return;

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Index of the first item that matches, or -1.
    /// </summary>
    public int FindIndex(Predicate<T> match)
    {
        for (var i = 0; i < Count; i++)
        {
            if (match(this[i]))
                return i;
        }

        return -1;
    }
}
