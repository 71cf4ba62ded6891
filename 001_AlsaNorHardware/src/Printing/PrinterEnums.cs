namespace AlsaNor.Hardware.Printing;

/// <summary>What the printer said about itself when asked.</summary>
public enum PrinterStatus
{
    /// <summary>Not asked: the device or its channel cannot answer.</summary>
    Unknown,

    /// <summary>Asked, and no answer came back in time.</summary>
    Offline,

    PaperOut,
    PaperLow,
    Ready,
}

/// <summary>How the cutter cuts.</summary>
public enum CutMode
{
    /// <summary>One point left uncut, so the slip hangs until torn off.</summary>
    Partial,

    Full,
}

/// <summary>
/// The drawer-kick connector pin the pulse goes out on: pin 2 drives the first drawer, pin 5 the second.
/// </summary>
public enum DrawerPin
{
    Pin2,
    Pin5,
}
