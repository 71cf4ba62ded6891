namespace AlsaNor.Data.Backup;

/// <summary>Outcome of bundling the logs for a support call.</summary>
public sealed record DiagnosticBundle(string ZipPath, int LogFiles, long Bytes);
