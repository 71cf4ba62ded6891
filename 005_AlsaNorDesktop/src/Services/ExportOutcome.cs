namespace AlsaNor.Desktop.Services;

/// <summary>What an export or print attempt tells the operator, and the saved file's path when there is one.</summary>
public readonly record struct ExportOutcome(string MessageAr, string? Path);
