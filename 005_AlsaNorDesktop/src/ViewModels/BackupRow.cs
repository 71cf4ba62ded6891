using AlsaNor.Data.Backup;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One row in the backup-history list.</summary>
public sealed record BackupRow(BackupEntry Entry, string WhenAr, string WhereAr, string SizeAr);
