namespace AlsaNor.Printing.EscPos;

/// <summary><c>ESC @</c>: clears the printer's modes and buffer at the start of a job.</summary>
public static class EscInitializePrinter
{
    public static byte[] Build() => [0x1B, 0x40];
}

/// <summary><c>GS V m</c>: cuts the paper where it stands.</summary>
public static class GsPaperCut
{
    public enum CutMode
    {
        /// <summary><c>m = 0</c>.</summary>
        Full,

        /// <summary><c>m = 1</c>: one point left uncut, so the slip hangs until torn.</summary>
        Partial,
    }

    public static byte[] Build(CutMode mode) => [0x1D, 0x56, mode == CutMode.Full ? (byte)0x00 : (byte)0x01];
}

/// <summary><c>ESC p m t1 t2</c>: one pulse on the drawer-kick connector.</summary>
public static class EscPCashDrawer
{
    /// <summary>The drawer-kick connector pin the pulse goes out on.</summary>
    public enum ConnectorPin
    {
        /// <summary><c>m = 0</c>.</summary>
        Pin2,

        /// <summary><c>m = 1</c>.</summary>
        Pin5,
    }

    /// <param name="pin">The connector pin.</param>
    /// <param name="onTime">Pulse on time, in units of 2 ms.</param>
    /// <param name="offTime">Pulse off time, in units of 2 ms.</param>
    public static byte[] Build(ConnectorPin pin, byte onTime, byte offTime) =>
        [0x1B, 0x70, PinByte(pin), onTime, offTime];

    internal static byte PinByte(ConnectorPin pin) => pin == ConnectorPin.Pin5 ? (byte)0x01 : (byte)0x00;
}

/// <summary>
/// <c>DLE DC4 1 m t</c>: the real-time drawer pulse, executed on receipt even while the printer is busy with a job.
/// </summary>
public static class DleDc4CashDrawer
{
    /// <summary>The pulse is <c>t = 1</c>, 100 ms, the same on time as the <c>ESC p</c> kick.</summary>
    public static byte[] Build(EscPCashDrawer.ConnectorPin pin) => [0x10, 0x14, 0x01, EscPCashDrawer.PinByte(pin), 0x01];
}
