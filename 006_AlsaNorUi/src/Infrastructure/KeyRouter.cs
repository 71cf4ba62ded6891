namespace AlsaNor.Ui.Infrastructure;

/// <summary>
/// Routes hardware key chords to whichever screen currently owns them. Screens
/// push a handler while visible; dialogs push modally. A key press offers itself
/// to the top of the stack and falls through on an unhandled result, stopping at
/// the first modal handler.
/// </summary>
public sealed class KeyRouter
{
    /// <summary>
    /// Index 0 is the bottom of the stack; the newest handler sits at the end and is offered a
    /// chord first.
    /// </summary>
    private readonly List<Entry> _stack = new();

    /// <summary>Registers a handler. Dispose the returned token to remove it again.</summary>
    public IDisposable Push(Func<string, Task<bool>> handler, bool modal = false)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var entry = new Entry(handler, modal);
        _stack.Add(entry);
        return new Pop(this, entry);
    }

    /// <summary>A scan lands here; consumers subscribe while their screen lives.</summary>
    public event Func<string, Task>? Scanned;

    public async Task<bool> RouteAsync(string chord)
    {
        // Walks from the newest entry downward. A modal entry ends the walk even when it declines,
        // so handlers pushed before a dialog never see its keys.
        for (int i = _stack.Count - 1; i >= 0; i--)
        {
            var entry = _stack[i];
            if (await entry.Handler(chord).ConfigureAwait(true)) return true;
            if (entry.Modal) return false;
        }
        return false;
    }

    public async Task ScanAsync(string code)
    {
        // A local copy of the delegate keeps an unsubscribe during the call from nulling the field
        // between the check and the invoke.
        var handler = Scanned;
        if (handler is not null) await handler(code).ConfigureAwait(true);
    }

    private sealed record Entry(Func<string, Task<bool>> Handler, bool Modal);

    private sealed class Pop(KeyRouter owner, Entry entry) : IDisposable
    {
        /// <summary>
        /// Removes by entry instance, so a handler pushed twice still leaves its other registration
        /// in place. Disposing twice removes nothing the second time.
        /// </summary>
        public void Dispose() => owner._stack.Remove(entry);
    }
}
