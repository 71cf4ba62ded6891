using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// Hands the bytes to a Windows printer queue as a RAW document (winspool.drv), so the driver passes the ESC/POS
/// through untouched. Each write is one spooler document. Windows only; the spooler gives no way to read answers back.
/// </summary>
public sealed class WindowsRawPrintTransport : IPrinterTransport
{
    private readonly string _printerName;
    private readonly string _documentName;
    private IntPtr _printer;

    public WindowsRawPrintTransport(string printerName, string docName)
    {
        _printerName = printerName;
        _documentName = docName;
    }

    public bool CanRead => false;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The Windows spooler transport runs on Windows only.");
        }

        if (!NativeMethods.OpenPrinter(_printerName, out _printer, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The printer '{_printerName}' could not be opened.");
        }

        return Task.CompletedTask;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_printer == IntPtr.Zero)
        {
            throw new InvalidOperationException($"The printer '{_printerName}' was written to before ConnectAsync.");
        }

        var bytes = data.ToArray();
        var document = new NativeMethods.DocInfo1 { DocName = _documentName, DataType = "RAW" };
        if (!NativeMethods.StartDocPrinter(_printer, 1, ref document))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The printer '{_printerName}' refused a new document.");
        }

        try
        {
            if (!NativeMethods.StartPagePrinter(_printer)
                || !NativeMethods.WritePrinter(_printer, bytes, bytes.Length, out var written)
                || written != bytes.Length)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"The spooler did not take the whole job for '{_printerName}'.");
            }

            NativeMethods.EndPagePrinter(_printer);
        }
        finally
        {
            NativeMethods.EndDocPrinter(_printer);
        }

        return Task.CompletedTask;
    }

    /// <summary>The spooler has no return channel: nothing is ever read.</summary>
    public Task<int> ReadAsync(Memory<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(0);

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        if (_printer != IntPtr.Zero)
        {
            NativeMethods.ClosePrinter(_printer);
            _printer = IntPtr.Zero;
        }
    }

    private static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DocInfo1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool StartDocPrinter(IntPtr printer, int level, ref DocInfo1 document);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
    }
}
