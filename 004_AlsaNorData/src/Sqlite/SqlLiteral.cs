namespace AlsaNor.Data;

/// <summary>Pieces used when SQL text is put together from string literals.</summary>
public static class SqlLiteral
{
    /// <summary>The line break between concatenated lines of SQL.</summary>
    public const string CrLf = "\r\n";
}
