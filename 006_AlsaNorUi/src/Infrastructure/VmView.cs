using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.Components;

namespace AlsaNor.Ui.Infrastructure;

/// <summary>
/// Base for a Blazor screen that drives any of the shared view models.
///
/// The VM exposes relay commands, a PropertyChanged channel and observable
/// collections. This base class bridges the VM to the render cycle:
/// <list type="bullet">
///   <item>Vm is taken from the [Parameter], else from the session.</item>
///   <item>PropertyChanged and every CollectionChanged re-watch and refresh -
///   including collections that land on a property after the VM is set.</item>
///   <item>The previous VM is unsubscribed when Vm changes, so views can be reused
///   as dialogs without accumulating watchers.</item>
/// </list>
/// </summary>
public abstract class VmView<TVm> : ComponentBase, IDisposable where TVm : class
{
    private readonly List<Action> _unsubscribe = new();
    /// <summary>Reference identity, so a collection or command that implements value
    /// equality, or a class that overrides Equals, is still watched once per instance.</summary>
    private readonly HashSet<object> _watched = new(ReferenceEqualityComparer.Instance);
    private bool _disposed;
    private TVm? _fromSession;

    [CascadingParameter] protected CareSession Session { get; set; } = null!;

    [Parameter] public TVm? Model { get; set; }

    /// <summary>The resolved view model. Stable across re-renders.</summary>
    protected TVm Vm { get; private set; } = null!;

    protected override void OnParametersSet()
    {
        // A Model parameter wins. The session lookup runs once and is cached, so clearing Model
        // falls back to the same session VM rather than fetching again.
        var vm = Model ?? (_fromSession ??= Session.Get<TVm>());
        // Re-renders with the same instance skip the teardown, so subscriptions are not rebuilt on
        // every parameter pass.
        if (!ReferenceEquals(vm, Vm))
        {
            Unwatch();
            Vm = vm;
            Watch(Vm);
            OnViewModelSet();
        }
    }

    /// <summary>Runs after Vm resolves and is watched, before the first render.</summary>
    protected virtual void OnViewModelSet() { }

    /// <summary>
    /// Watches an object's change channels: PropertyChanged, CollectionChanged (and
    /// its items), and command availability. Called for the VM and, via
    /// <see cref="WatchMembers"/>, every observable collection member - so a collection
    /// that is <i>replaced</i> on the VM later is subscribed when it lands, not just at VM set.
    /// </summary>
    protected void Watch(object? target)
    {
        // A target already in _watched returns here, so a VM reachable through several properties
        // or cycles is subscribed once and recursion ends.
        if (target is null || _disposed || !_watched.Add(target)) return;

        if (target is INotifyPropertyChanged npc)
        {
            npc.PropertyChanged += OnPropertyChanged;
            _unsubscribe.Add(() => npc.PropertyChanged -= OnPropertyChanged);
        }

        if (target is INotifyCollectionChanged ncc)
        {
            ncc.CollectionChanged += OnCollectionChanged;
            _unsubscribe.Add(() => ncc.CollectionChanged -= OnCollectionChanged);
            if (target is IEnumerable items)
                foreach (var item in items) WatchItem(item);
        }

        // Only objects with their own PropertyChanged get their members explored; a plain
        // collection's properties are never scanned.
        if (target is INotifyPropertyChanged) WatchMembers(target);
    }

    /// <summary>Explore a watched object's public collection and command members.</summary>
    private void WatchMembers(object target)
    {
        foreach (var prop in target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            // Indexers need arguments and cannot be read with GetValue without them.
            if (prop.GetIndexParameters().Length != 0) continue;
            var type = prop.PropertyType;
            bool isCollection = typeof(INotifyCollectionChanged).IsAssignableFrom(type);
            bool isCommand = typeof(ICommand).IsAssignableFrom(type);
            if (!isCollection && !isCommand) continue;
            object? value;
            try
            {
                value = prop.GetValue(target);
            }
            catch (System.Reflection.TargetInvocationException)
            {
                continue; // getter threw on this VM state - skip the member
            }
            // A command shares _watched with collections and items, so the same command exposed by
            // two properties is subscribed once.
            if (value is ICommand command && _watched.Add(command))
            {
                // Re-render when availability changes so Can(...) calls stay fresh.
                command.CanExecuteChanged += OnCanExecuteChanged;
                _unsubscribe.Add(() => command.CanExecuteChanged -= OnCanExecuteChanged);
            }
            else if (isCollection) Watch(value);
        }
    }

    /// <summary>Subscribes to an item's PropertyChanged so its updates refresh the view.
    /// Commands aren't watched here - <see cref="WatchMembers"/> handles those.</summary>
    private void WatchItem(object item)
    {
        if (item is INotifyPropertyChanged npc && _watched.Add(item))
        {
            npc.PropertyChanged += OnItemChanged;
            _unsubscribe.Add(() => npc.PropertyChanged -= OnItemChanged);
        }
    }

    /// <summary>
    /// Replace-on-write observables arrive on the VM's own channel -
    /// <c>Queue = res.ToObservableCollection();</c> raises PropertyChanged("Queue"),
    /// not CollectionChanged - so watch it the moment it appears, then refresh.
    /// </summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means "all properties" and matches no single property, so
        // nothing new is watched, but the view still refreshes.
        if (sender != null && e.PropertyName is { Length: > 0 } name
            && sender.GetType().GetProperty(name) is { } p
            && typeof(INotifyCollectionChanged).IsAssignableFrom(p.PropertyType))
        {
            try
            {
                // A replaced collection is a new instance and passes the dedupe; the old instance
                // stays subscribed until Unwatch.
                Watch(p.GetValue(sender));
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // getter threw on this VM state - keep refreshing, skip watching
            }
        }
        Refresh();
    }

    /// <summary>
    /// Removed items are not unsubscribed here; their handlers are only detached when the VM
    /// changes or the view is disposed.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Watch an item joining the collection so its own PropertyChanged reaches us -
        // WatchItem deduplicates.
        if (e.NewItems is not null)
            foreach (var item in e.NewItems) WatchItem(item);

        // Reset carries no item list, so rescan the collection's current contents.
        if (e.Action == NotifyCollectionChangedAction.Reset
            && sender is IEnumerable remaining)
            foreach (var item in remaining) WatchItem(item);

        Refresh();
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    /// <summary>Command availability changed - re-render so any
    /// Can(...) call in the markup reflects the current state.</summary>
    private void OnCanExecuteChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>Requests a re-render. Callers may be off the UI thread, so
    /// always marshal to the renderer's sync context.</summary>
    protected void Refresh()
    {
        // Events can keep arriving from handlers detached only by Dispose. The flag stops a render
        // request on a torn-down component.
        if (!_disposed) InvokeAsync(StateHasChanged);
    }

    /// <summary>Run a command from markup. Async relay commands are awaited;
    /// other commands execute directly.</summary>
    protected static async Task Run(ICommand? command, object? parameter = null)
    {
        // A disabled command is skipped without error, so a stale button click does nothing.
        if (command is null || !command.CanExecute(parameter)) return;
        if (command is IAsyncRelayCommand async)
        {
            // Awaiting lets exceptions from the async body reach the caller instead of being lost
            // in a fire-and-forget Execute.
            await async.ExecuteAsync(parameter);
        }
        else command.Execute(parameter);
    }

    /// <summary>Markup guard: <c>Disabled="@(!Can(Vm.AddCommand))"</c>.</summary>
    protected static bool Can(ICommand? command, object? parameter = null) =>
        command?.CanExecute(parameter) == true;

    private void Unwatch()
    {
        // Every subscription adds its own detach action, so this list alone undoes all watches,
        // including those on items and commands.
        foreach (var detach in _unsubscribe) detach();
        _unsubscribe.Clear();
        // Clearing the set lets the next VM re-watch objects it shares with the old one.
        _watched.Clear();
    }

    public virtual void Dispose()
    {
        if (_disposed) return;
        // Set before Unwatch so a Watch triggered during teardown returns at once.
        _disposed = true;
        Unwatch();
        GC.SuppressFinalize(this);
    }
}
