/*
 * Connects the settings screen's gateway interface to the pharmacy settings store, the user store,
 * the receipt printer and the receipt composer. Identity, key/value settings and PIN calls go
 * straight to the matching store with the caller's token and acting user id, with no checks or
 * caching added here. TestPrintAsync is the only method with its own logic: it builds a short
 * sample document from the receipt branding and the printer's line width, then sends it to the
 * printer.
 */
using System.Globalization;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Settings;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.Composition;

public sealed class SettingsGateway : ISettingsGateway
{
    private readonly PharmacySettingsStore _settings;
    private readonly AppUserStore _users;
    private readonly IReceiptPrinter _printer;
    private readonly SaleReceiptComposer _branding;

    public SettingsGateway(
        PharmacySettingsStore settings, AppUserStore users, IReceiptPrinter printer,
        SaleReceiptComposer branding)
    {
        // Each dependency is checked before any field is set, so a null argument fails
        // construction with ArgumentNullException rather than failing later on first use.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(branding);
        _settings = settings;
        _users = users;
        _printer = printer;
        _branding = branding;
    }

    /// <summary>
    /// This value is read from the printer's capabilities on every access, not cached, so it
    /// follows whatever the printer currently reports.
    /// </summary>
    public int PrinterDotsPerLine => _printer.Capabilities.DotsPerLine;

    public Task<PharmacyIdentity> ReadIdentityAsync(CancellationToken cancellationToken = default)
        => _settings.ReadIdentityAsync(cancellationToken);

    public Task SaveIdentityAsync(
        PharmacyIdentity identity, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _settings.SaveIdentityAsync(identity, actingAppUserId, cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> ReadSettingsAsync(
        CancellationToken cancellationToken = default)
        => _settings.ReadSettingsAsync(cancellationToken);

    public Task SaveSettingsAsync(
        IReadOnlyDictionary<string, string> values, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _settings.SaveSettingsAsync(values, actingAppUserId, cancellationToken);

    public Task<PinVerifyResult> VerifyPinAsync(
        Guid appUserId, string pin, CancellationToken cancellationToken = default)
        => _users.VerifyPinAsync(appUserId, pin, cancellationToken);

    public Task SetPinAsync(
        Guid appUserId, string pin, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _users.SetPinAsync(appUserId, pin, actingAppUserId, cancellationToken);

    public async Task TestPrintAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) lets the rest of the method resume off the caller's
        // synchronization context; nothing after this await touches view state.
        var branding = await _branding.ReadBrandingAsync(cancellationToken)
            .ConfigureAwait(false);
        var dots = _printer.Capabilities.DotsPerLine;

        // The initial capacity of 10 matches the fixed blocks, and adding the footers grows the
        // list. The width line divides by 8 using integer division, so 576 dots prints as 72. The
        // blocks also include a run of 48 bar characters and a line mixing Arabic-Indic digits
        // with Latin and Arabic letters.
        var blocks = new List<PrintedBlock>(10)
        {
            new PrintedBlock.Text(branding.PharmacyNameArabic,
                PrintedTextRole.Title, PrintedAlign.Center),
            new PrintedBlock.Text(branding.AddressArabic,
                PrintedTextRole.Caption, PrintedAlign.Center),
            new PrintedBlock.Text(branding.PhoneArabic,
                PrintedTextRole.Caption, PrintedAlign.Center),
            new PrintedBlock.Spacer(PrintedGap.Small),
            new PrintedBlock.Divider(),
            new PrintedBlock.Text("اختبار طباعة",
                PrintedTextRole.Total, PrintedAlign.Center),
            new PrintedBlock.Text(
                string.Create(CultureInfo.InvariantCulture,
                    $"العرض المضبوط: {dots} نقطة ({dots / 8} مم)"),
                PrintedTextRole.Body, PrintedAlign.Start),
            new PrintedBlock.Text(new string('|', 48),
                PrintedTextRole.Body, PrintedAlign.Start),
            new PrintedBlock.Text("١٢٣٤٥٦٧٨٩٠ ABC أبجد هوز",
                PrintedTextRole.Body, PrintedAlign.Start),
            new PrintedBlock.Divider(),
        };
        // The thanks line is dropped when it is blank or whitespace, but the brand footer below is
        // always added.
        if (!string.IsNullOrWhiteSpace(branding.FooterThanksArabic))
        {
            blocks.Add(new PrintedBlock.Text(branding.FooterThanksArabic,
                PrintedTextRole.Body, PrintedAlign.Center));
        }
        blocks.Add(new PrintedBlock.Text(branding.FooterBrand,
            PrintedTextRole.Caption, PrintedAlign.Center));

        // The sample is sent under the fixed identifier TEST-PRINT, and the caller's token can
        // cancel the print itself.
        await _printer.PrintAsync(
                new PrintedDocument("TEST-PRINT", blocks), cancellationToken)
            .ConfigureAwait(false);
    }
}
