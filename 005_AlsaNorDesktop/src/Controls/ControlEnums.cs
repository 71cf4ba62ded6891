namespace AlsaNor.Desktop.Controls;

/// <summary>Status badge kind.</summary>
public enum BadgeTone { Neutral, Info, Ok, Attention, Warn, Danger }

/// <summary>
/// Banner tone; the web banner's CSS class is its name in lower case (<c>tone-error</c>).
/// </summary>
public enum BannerTone { Info, Success, Warning, Error }

/// <summary>
/// Which kind of hold is being shown: nothing here, still loading, or a read that failed.
/// </summary>
public enum StateKind { Empty, Loading, Error }
