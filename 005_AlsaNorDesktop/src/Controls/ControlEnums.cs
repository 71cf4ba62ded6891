namespace AlsaNor.Desktop.Controls;

/// <summary>Status badge kind.</summary>
public enum BadgeTone { Neutral, Info, Ok, Attention, Warn, Danger }

/// <summary>
/// Banner tone. Mirrors <see cref="BadgeTone"/> minus Neutral.
/// </summary>
public enum BannerTone { Info, Ok, Warn, Danger }

/// <summary>
/// Which kind of hold is being shown: nothing here, still loading, or a read that failed.
/// </summary>
public enum StateKind { Empty, Loading, Error }
