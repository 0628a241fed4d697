/*
 * Debounces saves of the media list. Collection changes and EditSummary changes on any item
 * restart a dispatcher timer, and the save callback runs once the timer fires on the given
 * dispatcher at Background priority. PropertyChanged subscriptions follow the collection as items
 * are added and removed. Suspended stops scheduling and saving but keeps the subscriptions; Flush
 * saves at once and cancels a pending tick. Dispose detaches every handler.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Coalesces immutable-item and recovery-relevant edit mutations into one durable save.</summary>
public sealed class RecoveryAutosaveController : IDisposable
{
    private readonly ObservableCollection<MediaItem> _items;
    /// <summary>
    /// Holds the items whose PropertyChanged this controller handles, so a removed item can be
    /// unsubscribed exactly once.
    /// </summary>
    private readonly HashSet<MediaItem> _tracked = [];
    private readonly Action _save;
    private readonly Action? _onChanged;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _disposed;
    public bool Suspended { get; set; }

    public RecoveryAutosaveController(ObservableCollection<MediaItem> items, Action save, System.Windows.Threading.Dispatcher dispatcher, TimeSpan? debounce = null, Action? onChanged = null)
    {
        _items = items; _save = save; _onChanged = onChanged;
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        { Interval = debounce ?? TimeSpan.FromMilliseconds(120) };
        _timer.Tick += Timer_Tick;
        _items.CollectionChanged += Items_CollectionChanged;
        SyncSubscriptions();
    }

    public void Schedule()
    {
        if (_disposed || Suspended) return;
        // Stopping before starting restarts the interval. With 120 ms, changes at 0, 50 and 100 ms
        // give a single save at about 220 ms.
        _timer.Stop();
        _timer.Start();
    }

    public void Flush()
    {
        if (_disposed || Suspended) return;
        _timer.Stop();
        _save();
    }

    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SyncSubscriptions();
        // The change callback runs at once on every change, unlike the save, which waits for the
        // timer.
        if (!Suspended) _onChanged?.Invoke();
        Schedule();
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MediaItem.EditSummary)) return;
        if (!Suspended) _onChanged?.Invoke();
        Schedule();
    }

    private void SyncSubscriptions()
    {
        // ToArray takes a snapshot, because removing from _tracked while enumerating it would
        // throw.
        foreach (var item in _tracked.Where(item => !_items.Contains(item)).ToArray()) { item.PropertyChanged -= Item_PropertyChanged; _tracked.Remove(item); }
        foreach (var item in _items.Where(item => !_tracked.Contains(item))) { item.PropertyChanged += Item_PropertyChanged; _tracked.Add(item); }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // The timer fires once per Schedule call, not repeatedly.
        _timer.Stop();
        if (!Suspended) _save();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
        _items.CollectionChanged -= Items_CollectionChanged;
        foreach (var item in _tracked) item.PropertyChanged -= Item_PropertyChanged;
        _tracked.Clear();
    }
}
