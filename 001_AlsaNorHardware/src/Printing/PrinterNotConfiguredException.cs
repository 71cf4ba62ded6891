namespace AlsaNor.Hardware.Printing;

/// <summary>
/// A print was asked of <see cref="UnconfiguredPrinterTransport"/>: no printer name or network address is set yet.
/// </summary>
public sealed class PrinterNotConfiguredException : InvalidOperationException
{
    public PrinterNotConfiguredException()
        : base("No receipt printer is configured: set a printer name or a network address in the settings.")
    {
    }

    /// <summary>The operator wording.</summary>
    public string ArabicMessage => "لم تُضبط طابعة الإيصالات بعد: اكتب اسم الطابعة أو عنوانها في الإعدادات.";
}
