/*
 * Runs the point-of-sale sale screen as a hand-built Blazor render tree over a PosSaleViewModel,
 * showing the scan box, the customer header, the basket table, the totals and warnings, a command
 * toolbar and an optional shortcut panel. Buttons and keyboard chords both turn into command
 * names, which CanRun checks against the handler table and the view model's poisoned and
 * committing flags before RunCommand invokes them. RunCommand logs a failure, marks the basket
 * poisoned, re-renders and puts focus back on the scan box. Each time a view model is set, the
 * screen takes the session's PosSession and KeyRouter, hooks the scanner and cashier-swap events
 * and rebuilds the handler table, and Dispose unhooks them. On a non-empty basket, Escape has to
 * be pressed twice to cancel, and _cancelArmed tracks the first press.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using AlsaNor.Core.Scanning;
using AlsaNor.Data.Identity;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.Input;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class PosSaleView : VmView<PosSaleViewModel>
{
    [Inject] ILoggerFactory LoggerFactory { get; set; } = null!;
    [Inject] IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Maps command names to the work they do, using exact-case matching. Register rebuilds it
    /// every time the view model is set. A name missing from this table makes CanRun return false,
    /// which blocks both the key and the matching button.
    /// </summary>
    private readonly Dictionary<string, Func<Task>> _handlers
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Set by the element capture in BuildRenderTree, so it points at the input only after a
    /// render. That is why the first focus happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _scanBox;
    /// <summary>
    /// Token returned by pushing OnKeyAsync onto the key router. The ??= in OnViewModelSet pushes
    /// the handler once per view, and Dispose releases it.
    /// </summary>
    private IDisposable? _keys;
    /// <summary>
    /// Set to true by the first Escape on a non-empty basket. While it is true, the confirmation
    /// line is shown and the next CancelInvoice really starts a new invoice. Most other input
    /// clears it.
    /// </summary>
    private bool _cancelArmed;
    /// <summary>
    /// Toggled by the ShowShortcutHelp handler and cleared when the cashier is swapped.
    /// </summary>
    private bool _helpOpen;
    private ILogger _logger = null!;
    /// <summary>
    /// Both fields are taken from the session in OnViewModelSet. Until then they are null, which is
    /// why the unsubscribe calls check for null first.
    /// </summary>
    private PosSession _session = null!;
    private KeyRouter _router = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position, so every basket row reuses 37 to 59 inside
    /// the loop. Together with SetKey, this lets the diff match rows across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sale");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sale-top");
        builder.AddMarkupContent(4, "<label class=\"bold\" for=\"scanbox\">الباركود</label>\r\n        ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", "scanbox");
        builder.AddAttribute(7, "class", "sale-scan ltr");
        builder.AddAttribute(8, "data-scan-box", "true");
        builder.AddAttribute(9, "autocomplete", "off");
        // The shown value comes from Vm.ScanText, which OnScanInput updates on every keystroke and
        // scans and submissions can reset.
        builder.AddAttribute(10, "value", Vm.ScanText);
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnScanInput));
        // The browser's text is taken first, so a late render does not undo a scanner's fast typing.
        builder.SetUpdatesAttributeName("value");
        // Only a plain Enter here submits the typed text. Every other key passes through to the
        // input.
        builder.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnScanKey));
        builder.AddElementReferenceCapture(13, element => _scanBox = element);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");
        // A helper button takes up to four sequence numbers, so this one uses 15 to 18 and the
        // next markup starts at 19.
        AddCommandButton(builder, 15, "بحث بالاسم (F2)", "SearchByName");
        builder.AddMarkupContent(19, "\r\n        ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sale-customer");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "bold sale-customer-head");
        builder.AddContent(24, Vm.CustomerHeaderAr);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n            <input class=\"sale-note\" placeholder=\"ملاحظة\">");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        builder.OpenComponent<CareBanner>(27);
        builder.AddComponentParameter(28, "Tone", BannerTone.Warning);
        builder.AddComponentParameter(29, "Text", Vm.AllergyWarningAr);
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n\r\n    ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "sale-lines table-wrap");
        builder.OpenElement(33, "table");
        builder.AddAttribute(34, "class", "care-table");
        builder.AddMarkupContent(35, "<thead><tr><th style=\"min-width:240px\">الصنف</th>\r\n                    <th class=\"num\" style=\"width:90px\">الكمية</th>\r\n                    <th class=\"num\" style=\"width:140px\">المبلغ</th>\r\n                    <th>تنبيه الدفعة</th></tr></thead>\r\n            ");
        builder.OpenElement(36, "tbody");
        foreach (var line in Vm.Lines)
        {
            builder.OpenElement(37, "tr");
            // A row is marked selected only when it is the very same object as SelectedLine, not
            // merely an equal one. For any other row, concatenating null leaves the class as just
            // "clickable ".
            builder.AddAttribute(38, "class", "clickable " + (ReferenceEquals(line, Vm.SelectedLine) ? "selected" : null));
            builder.AddAttribute(39, "title", line.UnitAndShelfAr);
            // The foreach variable is new on each pass, so each row's click selects its own line.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(line)));
            // Keying on the line object keeps each row's DOM tied to its line when lines are added
            // or removed above it.
            builder.SetKey(line);
            builder.OpenElement(41, "td");
            builder.AddContent(42, line.NameAr);
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                        ");
            builder.OpenElement(44, "td");
            builder.AddAttribute(45, "class", "num");
            builder.AddContent(46, line.QtyBase);
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                        ");
            builder.OpenElement(48, "td");
            builder.AddAttribute(49, "class", "num");
            // A discounted line shows its gross preview struck through above the net preview.
            // Other lines show only the net.
            if (line.IsDiscounted)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "micro muted");
                builder.AddAttribute(52, "style", "text-decoration:line-through");
                builder.AddContent(53, line.PreviewGrossText);
                builder.CloseElement();
            }
            builder.OpenElement(54, "div");
            builder.AddContent(55, line.PreviewNetText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                        ");
            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "class", "warn-text");
            builder.AddContent(59, line.BatchWarningAr);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n        ");
        builder.OpenComponent<CareStateBlock>(61);
        // The empty-basket block is always rendered, but it is visible only when there are no
        // lines.
        builder.AddComponentParameter(62, "Visible", Vm.Lines.Count == 0);
        builder.AddComponentParameter(63, "Title", "السلّة فارغة");
        builder.AddComponentParameter(64, "Detail", "امسح باركود الصنف، أو اضغط F2 للبحث بالاسم. كلُّ سطرٍ هنا يخرج من المخزون بدفعته حين تُتِمّ البيع.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n\r\n    ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "sale-totals");
        // The pre-rounding total and the cash-rounding adjustment are shown only when the view
        // model reports rounding. The grand total below is shown either way.
        if (Vm.HasRounding)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "row muted");
            builder.AddMarkupContent(70, "<span>المجموع</span><span class=\"grow\"></span>");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "num");
            builder.AddContent(73, Vm.PreRoundingText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n            ");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "row muted");
            builder.AddMarkupContent(77, "<span>تقريب النقد</span>");
            builder.OpenElement(78, "span");
            builder.AddAttribute(79, "class", "small");
            builder.AddContent(80, Vm.RoundingStepText);
            builder.CloseElement();
            builder.AddMarkupContent(81, "<span class=\"grow\"></span>");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "num");
            builder.AddContent(84, Vm.RoundingText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(85, "<hr class=\"sale-rule\">\r\n        ");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "row");
        builder.AddMarkupContent(88, "<span class=\"sale-total-label\">الإجمالي</span>\r\n            <span class=\"grow\"></span>\r\n            ");
        builder.OpenElement(89, "span");
        builder.AddAttribute(90, "class", "sale-total num");
        builder.AddContent(91, Vm.TotalText);
        builder.CloseElement();
        builder.CloseElement();
        // pre-line keeps any line breaks in the status message, for example the explanations set
        // by the HandledElsewhere handlers.
        if (!string.IsNullOrEmpty(Vm.StatusMessageAr))
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "mt-8");
            builder.AddAttribute(94, "style", "white-space:pre-line");
            builder.AddContent(95, Vm.StatusMessageAr);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Vm.ClinicalCoverageAr))
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "muted");
            builder.AddContent(98, Vm.ClinicalCoverageAr);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Vm.BelowCostWarningAr))
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "warn-text bold");
            builder.AddContent(101, Vm.BelowCostWarningAr);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Vm.ReceiptWarningAr))
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "bold");
            builder.AddContent(104, Vm.ReceiptWarningAr);
            builder.CloseElement();
        }
        if (Vm.HasShortage)
            builder.AddMarkupContent(105, "<div>بعض الأصناف غير متوفّرة بالكامل على الرفّ. راجع الكميات قبل الإتمام.</div>");
        // This prompt stays visible while _cancelArmed is true, that is, between the first Escape
        // and the next key or command.
        if (_cancelArmed)
            builder.AddMarkupContent(106, "<div class=\"bold\">اضغط Esc مرّة أخرى لإلغاء الفاتورة، أو أي مفتاح آخر للتراجع.</div>");
        // While the basket is poisoned, CanRun lets through only the commands that SaleShortcuts
        // allows on a poisoned basket, so the buttons for other commands render disabled.
        if (Vm.IsPoisoned)
            builder.AddMarkupContent(107, "<div class=\"bold danger-text\">هذه الفاتورة معطّلة: F8 للاستعادة، أو Esc للإلغاء.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\r\n\r\n    ");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "sale-toolbar");
        builder.OpenComponent<Btn>(111);
        builder.AddComponentParameter(112, "Kind", "primary");
        builder.AddComponentParameter(113, "Class", "large wide sale-complete");
        builder.AddComponentParameter(114, "Text", "إتمام البيع (F10)");
        // Built inline rather than through AddCommandButton because it needs the primary kind and
        // its own classes. Its disabled state still comes from CanRun.
        builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create(this, () => RunCommand("CompleteSale")));
        builder.AddComponentParameter(116, "Disabled", !CanRun("CompleteSale"));
        builder.CloseComponent();
        builder.AddMarkupContent(117, "\r\n        ");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "row wrap");
        AddCommandButton(builder, 120, "تعليق (F7)", "HoldInvoice");
        builder.AddMarkupContent(124, "\r\n            ");
        AddCommandButton(builder, 125, "استرجاع (F8)", "RecallInvoice");
        builder.AddMarkupContent(129, "\r\n            ");
        AddCommandButton(builder, 130, "العميل (F6)", "ChooseCustomer");
        builder.AddMarkupContent(134, "\r\n            ");
        AddCommandButton(builder, 135, "خصم الفاتورة (F5)", "DiscountInvoice");
        builder.AddMarkupContent(139, "\r\n            ");
        AddCommandButton(builder, 140, "مرتجع (F9)", "SaleReturn");
        builder.AddMarkupContent(144, "\r\n            ");
        AddCommandButton(builder, 145, "إلغاء (Esc)", "CancelInvoice");
        builder.AddMarkupContent(149, "\r\n            ");
        // With canBeDisabled false, no Disabled parameter is added, so this call uses only 150 to
        // 152 and the web-only block starts at 153.
        AddCommandButton(builder, 150, "الاختصارات (F1)", "ShowShortcutHelp", canBeDisabled: false);
        // These four buttons appear only in web sessions.
        if (Session.IsWeb)
        {
            AddCommandButton(builder, 153, "الكمية (F3)", "EditSelectedQuantity");
            builder.AddMarkupContent(157, "\r\n                ");
            AddCommandButton(builder, 158, "خصم السطر (F4)", "EditLinePrice");
            builder.AddMarkupContent(162, "\r\n                ");
            AddCommandButton(builder, 163, "إعادة الطباعة (F12)", "ReprintLastReceipt");
            builder.AddMarkupContent(167, "\r\n                ");
            AddCommandButton(builder, 168, "حذف السطر (Del)", "RemoveSelectedLine");
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_helpOpen)
        {
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "sale-help card");
            builder.AddMarkupContent(174, "<h2 class=\"h-dialog mb-16\">لوحة الاختصارات</h2>\r\n            ");
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "sale-help-list");
            // Each shortcut's web chord is shown next to its main chord, but only in a web session
            // and only when one is defined.
            foreach (var shortcut in SaleShortcuts.All)
            {
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "row");
                builder.AddAttribute(179, "style", "margin:3px 0");
                builder.OpenElement(180, "span");
                builder.AddAttribute(181, "style", "width:150px");
                builder.OpenComponent<KeyHint>(182);
                builder.AddComponentParameter(183, "Text", shortcut.Chord);
                builder.CloseComponent();
                if (Session.IsWeb && shortcut.WebChord is not null)
                {
                    builder.AddMarkupContent(184, "<span></span>");
                    builder.OpenComponent<KeyHint>(185);
                    builder.AddComponentParameter(186, "Text", shortcut.WebChord);
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.AddMarkupContent(187, "\r\n                        ");
                builder.OpenElement(188, "span");
                builder.AddAttribute(189, "class", "grow");
                builder.AddContent(190, shortcut.DescriptionAr);
                builder.CloseElement();
                builder.AddMarkupContent(191, "\r\n                        ");
                builder.OpenElement(192, "span");
                builder.AddAttribute(193, "class", "muted");
                builder.AddAttribute(194, "style", "font-style:italic");
                builder.AddContent(195, shortcut.AvailabilityAr);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n            ");
            builder.AddMarkupContent(197, "<div class=\"muted mt-16\">اضغط F1 لإغلاق اللوحة.</div>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Opens a Btn at the given sequence and fills Text, OnClick and optionally Disabled at
    /// sequence+1 to sequence+3. Callers must leave that many numbers free. For example, the call
    /// at 120 uses 120 to 123, and the markup after it takes 124.
    /// </summary>
    private void AddCommandButton(RenderTreeBuilder builder, int sequence, string text, string command, bool canBeDisabled = true)
    {
        builder.OpenComponent<Btn>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "OnClick", EventCallback.Factory.Create(this, () => RunCommand(command)));
        if (canBeDisabled) builder.AddComponentParameter(sequence + 3, "Disabled", !CanRun(command));
        builder.CloseComponent();
    }

    /// <summary>
    /// The logger is created once per component, under a fixed category name.
    /// </summary>
    protected override void OnInitialized()
        => _logger = LoggerFactory.CreateLogger("AlsaNor.Ui.PosSaleView");

    /// <summary>
    /// The old router and session are unhooked while the fields still hold them, before being
    /// replaced, so setting the view model again does not leave duplicate handlers.
    /// </summary>
    protected override void OnViewModelSet()
    {
        if (_router is not null) _router.Scanned -= OnScannedAsync;
        if (_session is not null) _session.CashierSwapped -= OnCashierSwapped;
        _session = Session.Get<PosSession>();
        _router = Session.Get<KeyRouter>();
        // Because of ??=, the key handler is pushed only on the first call. Later calls keep the
        // same registration.
        _keys ??= _router.Push(OnKeyAsync);
        _router.Scanned += OnScannedAsync;
        _session.CashierSwapped += OnCashierSwapped;
        Register();
    }

    /// <summary>
    /// Clears the table and fills it again. Later assignments replace earlier ones with the same
    /// name, so the HandledElsewhere loop at the end wins any name it shares with an entry above.
    /// </summary>
    private void Register()
    {
        _handlers.Clear();
        _handlers["ShowShortcutHelp"] = () => { _helpOpen = !_helpOpen; return Task.CompletedTask; };
        _handlers["ToggleFullScreen"] = async () => await Js.InvokeVoidAsync("trio.toggleFullScreen");
        _handlers["RemoveSelectedLine"] = () => Vm.RemoveSelectedLineAsync();
        _handlers["IncrementSelectedQuantity"] = () => Vm.ChangeSelectedQuantityAsync(1);
        _handlers["DecrementSelectedQuantity"] = () => Vm.ChangeSelectedQuantityAsync(-1);
        _handlers["OverrideFefoBatch"] = () => Vm.OverrideBatchForSelectedLineAsync();

        _handlers["CancelInvoice"] = CancelInvoiceAsync;
        _handlers["SearchByName"] = () => Vm.SearchByNameAsync();
        _handlers["EditSelectedQuantity"] = () => Vm.EditSelectedQuantityAsync();
        _handlers["EditLinePrice"] = () => Vm.DiscountSelectedLineAsync();
        _handlers["ChooseCustomer"] = () => Vm.ChooseCustomerAsync();
        _handlers["DiscountInvoice"] = () => Vm.DiscountInvoiceAsync();
        _handlers["HoldInvoice"] = () => Vm.HoldInvoiceAsync();
        _handlers["SaleReturn"] = () => Vm.ShowSaleReturnAsync();
        _handlers["RecallInvoice"] = () => Vm.RecallLastSavedAsync();
        _handlers["OpenDrawerWithoutSale"] = () => Vm.OpenDrawerWithoutSaleAsync();
        // CompleteSale and ReprintLastReceipt run through the view model's command objects with a
        // null parameter, rather than calling a method directly.
        _handlers["CompleteSale"] = () => Vm.CompleteSaleCommand.ExecuteAsync(null);
        _handlers["ReprintLastReceipt"] = () => Vm.ReprintLastReceiptCommand.ExecuteAsync(null);

        _handlers["LockScreen"] = () => { _session.Lock(); return Task.CompletedTask; };

        // Each command handled elsewhere gets a handler that only puts its explanation in the
        // status line. It counts as runnable in CanRun, so its key is consumed rather than passed
        // on.
        foreach (var (command, explanation) in SaleShortcuts.HandledElsewhere)
        {
            var text = explanation;
            _handlers[command] = () => { Vm.StatusMessageAr = text; return Task.CompletedTask; };
        }
    }

    /// <summary>
    /// Focus is set only after the first render, once _scanBox exists. Later focus calls come from
    /// commands, scans, selection and cashier swaps.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await FocusScanAsync();
    }

    /// <summary>
    /// A command passes when it has a handler, when the basket is not poisoned or the command is
    /// allowed on a poisoned basket, and when no commit is running or the command is allowed during
    /// one. The buttons use the same check, so their disabled state matches what the keyboard can
    /// do.
    /// </summary>
    private bool CanRun(string command)
        => _handlers.ContainsKey(command)
           && (!Vm.IsPoisoned || SaleShortcuts.SurvivesAPoisonedBasket(command))
           && (!Vm.IsCommitting || SaleShortcuts.SurvivesACommitInFlight(command));

    /// <summary>
    /// Returns false only when the chord maps to no command in this session's mode. A mapped
    /// command counts as handled and returns true, even when CanRun then blocks it.
    /// </summary>
    private async Task<bool> OnKeyAsync(string chord)
    {
        // Escape leaves the flag alone so that a second Escape reaches CancelInvoiceAsync while it
        // is armed. Any other chord disarms it.
        if (chord != "Escape") _cancelArmed = false;

        var command = SaleShortcuts.CommandFor(chord, Session.IsWeb);
        if (command is null) return false;

        await RunCommand(command);
        return true;
    }

    /// <summary>
    /// Both buttons and the key router come through here. The explicit StateHasChanged re-renders
    /// even when the call did not start from a component event.
    /// </summary>
    private async Task RunCommand(string command)
    {
        if (!CanRun(command)) return;

        // Running any other command disarms a pending cancel, so a later Escape starts the
        // two-press sequence again.
        if (command != "CancelInvoice") _cancelArmed = false;

        try
        {
            await _handlers[command]();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception poisons the basket, which from then on limits the commands
            // CanRun accepts. A cancellation is ignored and leaves the basket as it was.
            _logger.LogError(ex, "The sale screen's {Command} failed; the basket is poisoned.", command);
            Vm.MarkPoisoned();
        }

        StateHasChanged();
        await FocusScanAsync();
    }

    /// <summary>
    /// With lines in the basket, the first call only arms and returns. For example, with two lines,
    /// the first Escape shows the prompt and the second calls StartNewInvoiceAsync. An empty basket
    /// is replaced at once.
    /// </summary>
    private Task CancelInvoiceAsync()
    {
        if (Vm.Lines.Count > 0 && !_cancelArmed)
        {
            _cancelArmed = true;
            return Task.CompletedTask;
        }

        _cancelArmed = false;
        return Vm.StartNewInvoiceAsync();
    }

    /// <summary>
    /// A null input value is stored as an empty string.
    /// </summary>
    private void OnScanInput(ChangeEventArgs e) => Vm.ScanText = e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Enter with Ctrl, Alt or Shift does nothing here. A plain Enter disarms a pending cancel and
    /// submits the typed text.
    /// </summary>
    private async Task OnScanKey(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter" && !e.CtrlKey && !e.AltKey && !e.ShiftKey)
        {
            _cancelArmed = false;
            try
            {
                await Vm.SubmitScanTextAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "A typed barcode could not be handled");
                Vm.MarkPoisoned();
            }
        }
    }

    /// <summary>
    /// The router raises this event outside the renderer, so the work is marshalled through
    /// InvokeAsync. The scan box is cleared before the code is parsed as GS1 and handed to the view
    /// model, and focus comes back after.
    /// </summary>
    private Task OnScannedAsync(string code) => InvokeAsync(async () =>
    {
        _cancelArmed = false;
        Vm.ScanText = string.Empty;

        try
        {
            await Vm.HandleScanAsync(Gs1Parser.Parse(code));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "A scan could not be handled");
            Vm.MarkPoisoned();
        }

        await FocusScanAsync();
    });

    /// <summary>
    /// The discard runs the reset without waiting. It closes the help panel and disarms the cancel
    /// so the next cashier starts from a plain screen.
    /// </summary>
    private void OnCashierSwapped(object? sender, SignedInUser user)
        => _ = InvokeAsync(async () =>
        {
            _cancelArmed = false;
            _helpOpen = false;
            StateHasChanged();
            await FocusScanAsync();
        });

    /// <summary>
    /// Clicking a row only changes the selection, then returns focus to the scan box so scanning
    /// can continue.
    /// </summary>
    private async Task Select(PosBasketLine line)
    {
        Vm.SelectedLine = line;
        await FocusScanAsync();
    }

    /// <summary>
    /// Skipped while any dialog is open, so the scan box does not take focus from it. Errors from a
    /// lost connection or from JS interop not being usable yet are swallowed, because a missed
    /// focus is harmless.
    /// </summary>
    private async Task FocusScanAsync()
    {
        if (Session.Get<DialogService>().Any) return;

        try
        {
            await Js.InvokeVoidAsync("trio.focus", _scanBox);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Releases the key-router registration and unhooks both events before the base cleanup. The
    /// null checks cover a view whose view model was never set.
    /// </summary>
    public override void Dispose()
    {
        _keys?.Dispose();
        if (_router is not null) _router.Scanned -= OnScannedAsync;
        if (_session is not null) _session.CashierSwapped -= OnCashierSwapped;
        base.Dispose();
    }
}
