namespace AlsaNor.Data;

/// <summary>
/// Whether this device may write business rows: <see cref="Normal"/>, or <see cref="Restricted"/> while the
/// sync gate is closed (awaiting activation, awaiting the recovery pull, hard lock) or a restore is swapping
/// the files.
/// </summary>
public enum WriteMode
{
    Normal,
    Restricted,
}

/// <summary>The process-wide write mode, with the Arabic reason for the last change.</summary>
public interface IWriteGuard
{
    WriteMode Mode { get; set; }

    /// <summary>Why the mode is what it is, in Arabic (or the gate state it follows).</summary>
    string Reason { get; }
}

/// <summary>
/// The process-wide switch between <see cref="WriteMode.Normal"/> and <see cref="WriteMode.Restricted"/>.
/// One instance per process (a singleton); it starts at Normal and startup re-derives it from
/// <c>sync_gate</c>.
/// </summary>
public sealed class WriteGuard : IWriteGuard
{
    private readonly object _sync = new();
    private WriteMode _mode = WriteMode.Normal;
    private string _reason = string.Empty;

    public WriteMode Mode
    {
        get
        {
            lock (_sync) return _mode;
        }
        set
        {
            lock (_sync) _mode = value;
        }
    }

    public string Reason
    {
        get
        {
            lock (_sync) return _reason;
        }
    }

    /// <summary>Sets the mode and its reason together.</summary>
    public void SetMode(WriteMode mode, string reasonAr)
    {
        lock (_sync)
        {
            _mode = mode;
            _reason = reasonAr ?? string.Empty;
        }
    }
}
