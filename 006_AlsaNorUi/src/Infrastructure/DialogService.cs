namespace AlsaNor.Ui.Infrastructure;

/// <summary>
/// The window's stack of open dialogs. <see cref="ShowAsync{T}"/> opens a component over the
/// others and completes with what the dialog hands to <see cref="DialogReference.Close"/>, or
/// default when it is cancelled.
/// </summary>
public sealed class DialogService
{
    private readonly List<OpenDialog> _open = new();

    /// <summary>Raised whenever a dialog opens or closes.</summary>
    public event EventHandler? Changed;

    public bool Any => _open.Count > 0;

    /// <summary>Bottom to top.</summary>
    public IReadOnlyList<OpenDialog> Open => _open;

    public async Task<T?> ShowAsync<T>(Type component, IDictionary<string, object?> parameters)
    {
        ArgumentNullException.ThrowIfNull(component);
        var reference = new DialogReference(this);
        var all = new Dictionary<string, object?>(parameters ?? new Dictionary<string, object?>())
        {
            ["Dialog"] = reference,
        };
        var dialog = new OpenDialog(component, all, reference);
        reference.Entry = dialog;
        _open.Add(dialog);
        Changed?.Invoke(this, EventArgs.Empty);
        var result = await reference.Result.ConfigureAwait(true);
        return result is T typed ? typed : default;
    }

    internal void Remove(OpenDialog dialog)
    {
        if (_open.Remove(dialog)) Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>One open dialog: the component and the parameters it is rendered with.</summary>
public sealed class OpenDialog(Type component, IDictionary<string, object?> parameters, DialogReference reference)
{
    public Type Component { get; } = component;

    public IDictionary<string, object?> Parameters { get; } = parameters;

    public DialogReference Reference { get; } = reference;
}

/// <summary>Handed to each dialog as its <c>Dialog</c> parameter: how it closes itself.</summary>
public sealed class DialogReference
{
    private readonly DialogService _owner;
    private readonly TaskCompletionSource<object?> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal DialogReference(DialogService owner) => _owner = owner;

    internal OpenDialog? Entry { get; set; }

    internal Task<object?> Result => _result.Task;

    /// <summary>Closes the dialog, handing <paramref name="result"/> to the opener.</summary>
    public void Close(object? result)
    {
        if (Entry is not null) _owner.Remove(Entry);
        _result.TrySetResult(result);
    }

    /// <summary>Closes the dialog with no result.</summary>
    public void Cancel() => Close(null);
}
