namespace AlsaNor.Data;

/// <summary>
/// The tables one gated write touches, declared before the write runs
/// (e.g. <c>WriteIntent.On("sales", "outbox_messages", "audit_log", "audit_chain")</c>).
/// </summary>
public readonly struct WriteIntent
{
    private readonly string[]? _tables;

    private WriteIntent(string[] tables)
    {
        _tables = tables;
    }

    /// <summary>A write that names no table (e.g. <c>PRAGMA optimize</c>).</summary>
    public static WriteIntent NoTables => default;

    /// <summary>A write touching <paramref name="tables"/>.</summary>
    public static WriteIntent On(params string[] tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        return new WriteIntent([.. tables]);
    }

    /// <summary>Whether the write names <paramref name="table"/>.</summary>
    public bool Names(string table) => Array.IndexOf(_tables ?? [], table) >= 0;
}
