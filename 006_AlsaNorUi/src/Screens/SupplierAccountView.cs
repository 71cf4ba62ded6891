/*
 * Renders the supplier account page from the view-model and writes user input back into it. The
 * page has a supplier picker with the current balance, the chosen supplier's ledger table, a
 * payment form and a write-off form. Picker options carry row positions in Vm.Suppliers, and
 * OnSupplierChosen turns the chosen position back into a supplier. OnViewModelSet installs an
 * approval prompt on the view-model that reads its text from a shared PromptSentence. PayAsync and
 * WriteOffAsync set that text before running their commands, so the prompt matches the button
 * pressed. Data loads once, after the first render.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class SupplierAccountView : VmView<SupplierAccountViewModel>
{
    // === /supplier-account ===
    // The supplier ledger and the two manual movements, all on one page.
    //
    // Paying a supplier and writing a debt off both ask for the owner's
    // approval through one prompt per view-model; each button sets the
    // sentence that prompt shows before running its command.
    private static readonly ConditionalWeakTable<SupplierAccountViewModel, PromptSentence> Wired = new();

    /// <summary>
    /// Each constant is the prompt text for one button. PromptSentence starts out holding the pay
    /// text, so a prompt raised before either button has run shows that one.
    /// </summary>
    private const string PaySentenceAr = "تسديد المورّدين يحتاج موافقة المالك.";
    private const string WriteOffSentenceAr = "خصمُ دَينِ مورّدٍ يحتاج موافقة المالك.";

    /// <summary>
    /// This is the same PromptSentence object that the view-model's ApprovalPrompt closure reads,
    /// found in or added to Wired by OnViewModelSet. OnViewModelSet leaves it unset when the
    /// view-model arrives with a prompt installed by other code, and then the buttons set no text.
    /// </summary>
    private PromptSentence? _sentence;

    // The selected row's index, -1 while no supplier is chosen.
    private int SupplierIndex =>
        Vm.SelectedSupplier is { } selected ? Vm.Suppliers.IndexOf(selected) : -1;

    /// <summary>
    /// Rebuilds the whole page from the view-model on every render. Sequence numbers are fixed per
    /// source position, including those inside loops and branches, and the renderer diffs one frame
    /// against the next by them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-tab d-pad-20");
        __builder.AddMarkupContent(2, "<h1 class=\"h-screen d-mb-12\">حسابات المورّدين</h1>\r\n\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "d-supacc-head");
        __builder.AddMarkupContent(5, "<label for=\"sa-supplier\">المورّد</label>\r\n        ");
        __builder.OpenElement(6, "select");
        __builder.AddAttribute(7, "id", "sa-supplier");
        __builder.AddAttribute(8, "class", "d-w300");
        // The select's value is the selected row's position, matching the option values written in
        // the loop below. With three suppliers and the second one selected, this is 1.
        __builder.AddAttribute(9, "value", SupplierIndex);
        __builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSupplierChosen));
        // SupplierIndex is -1 when nothing is selected, or when the selected supplier is no longer
        // in Suppliers, since IndexOf then returns -1. In that case an empty option with value -1
        // is added so that one option matches the select's value.
        if (SupplierIndex < 0)
        {
            __builder.OpenElement(11, "option");
            __builder.AddAttribute(12, "value", "-1");
            __builder.CloseElement();
        }
        // Option values are row positions in Vm.Suppliers, not supplier ids. OnSupplierChosen
        // relies on the list keeping the same order until the change event comes back.
        for (int row = 0; row < Vm.Suppliers.Count; row++)
        {
            __builder.OpenElement(13, "option");
            __builder.AddAttribute(14, "value", row);
            __builder.AddContent(15, Vm.Suppliers[row].NameAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n        ");
        __builder.OpenElement(17, "span");
        __builder.AddAttribute(18, "class", "bold");
        __builder.AddContent(19, Vm.BalanceDirectionAr);
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n        ");
        __builder.OpenElement(21, "span");
        __builder.AddAttribute(22, "class", "num ltr d-balance");
        __builder.AddContent(23, Vm.BalanceText);
        __builder.CloseElement();
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(Vm.SummaryAr))
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "muted mb-8");
            __builder.AddContent(26, Vm.SummaryAr);
            __builder.CloseElement();
        }
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "table-wrap d-minh-200");
        __builder.OpenElement(29, "table");
        __builder.AddAttribute(30, "class", "care-table");
        __builder.AddMarkupContent(31, "<thead><tr><th>النوع</th>\r\n                    <th>التاريخ</th>\r\n                    <th>المستند</th>\r\n                    <th>التفصيل</th>\r\n                    <th class=\"num\">له</th>\r\n                    <th class=\"num\">عليه</th>\r\n                    <th class=\"num\">الرصيد بعدها</th></tr></thead>\r\n            ");
        __builder.OpenElement(32, "tbody");
        // Rows are keyed by the entry object, so when Ledger changes the renderer matches rows by
        // identity rather than by position.
        foreach (var entry in Vm.Ledger)
        {
            __builder.OpenElement(33, "tr");
            __builder.SetKey(entry);
            __builder.OpenElement(34, "td");
            __builder.AddContent(35, entry.KindAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\r\n                        ");
            __builder.OpenElement(37, "td");
            __builder.AddAttribute(38, "class", "ltr");
            __builder.AddContent(39, entry.BusinessDate);
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\r\n                        ");
            __builder.OpenElement(41, "td");
            __builder.AddAttribute(42, "class", "ltr");
            __builder.AddContent(43, entry.DocumentNumber);
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\r\n                        ");
            __builder.OpenElement(45, "td");
            __builder.AddContent(46, entry.Detail);
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\r\n                        ");
            __builder.OpenElement(48, "td");
            __builder.AddAttribute(49, "class", "num");
            __builder.AddContent(50, entry.DebitText);
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\r\n                        ");
            __builder.OpenElement(52, "td");
            __builder.AddAttribute(53, "class", "num");
            __builder.AddContent(54, entry.CreditText);
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\r\n                        ");
            __builder.OpenElement(56, "td");
            __builder.AddAttribute(57, "class", "num");
            __builder.AddContent(58, entry.BalanceText);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(59, "\r\n        ");
        // The empty-state block is rendered every time and is told through Visible whether to
        // show, here only when the ledger has no entries.
        __builder.OpenComponent<CareStateBlock>(60);
        __builder.AddComponentParameter(61, "Visible", Vm.Ledger.Count == 0);
        __builder.AddComponentParameter(62, "Title", "لا حركةَ على حساب هذا المورّد");
        __builder.AddComponentParameter(63, "Detail", "كلُّ فاتورةٍ ومرتجَعٍ وتسديدٍ يُقيَّد له أو عليه، والرصيدُ بعد كلِّ واحدةٍ منها.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n\r\n    ");
        __builder.OpenElement(65, "div");
        __builder.AddAttribute(66, "class", "d-supacc-pay");
        __builder.AddMarkupContent(67, "<label for=\"sa-amount\">المبلغ (دينار)</label>\r\n        ");
        __builder.AddMarkupContent(68, "<label for=\"sa-method\">طريقة الدفع</label>\r\n        ");
        __builder.AddMarkupContent(69, "<label for=\"sa-note\">ملاحظة</label>\r\n        <span></span>\r\n        ");
        __builder.OpenElement(70, "input");
        __builder.AddAttribute(71, "id", "sa-amount");
        __builder.AddAttribute(72, "class", "ltr");
        __builder.AddAttribute(73, "inputmode", "decimal");
        __builder.AddAttribute(74, "value", Vm.AmountText);
        // Each keystroke copies the raw text into AmountText. Turning it into a number is left to
        // the view-model, and Text turns a null event value into an empty string.
        __builder.AddAttribute(75, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.AmountText = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(76, "\r\n        ");
        __builder.OpenElement(77, "select");
        __builder.AddAttribute(78, "id", "sa-method");
        // Method codes from Vm.Methods are the option values, and the chosen code goes back into
        // Vm.Method as a string.
        __builder.AddAttribute(79, "value", Vm.Method);
        __builder.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.Method = Text(e)));
        foreach (var method in Vm.Methods)
        {
            __builder.OpenElement(81, "option");
            __builder.AddAttribute(82, "value", method.Code);
            __builder.AddContent(83, method.LabelAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(84, "\r\n        ");
        __builder.OpenElement(85, "input");
        __builder.AddAttribute(86, "id", "sa-note");
        __builder.AddAttribute(87, "value", Vm.NoteAr);
        __builder.AddAttribute(88, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.NoteAr = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n        ");
        __builder.OpenComponent<Btn>(90);
        __builder.AddComponentParameter(91, "Text", "تسجيل التسديد");
        __builder.AddComponentParameter(92, "Class", "d-w180");
        // The pay button goes through PayAsync rather than taking the command directly, so the
        // prompt text is set before the command runs. The button is disabled whenever Can reports
        // false for PayCommand.
        __builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create(this, PayAsync));
        __builder.AddComponentParameter(94, "Disabled", !Can(Vm.PayCommand));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(95, "\r\n\r\n    ");
        __builder.OpenElement(96, "div");
        __builder.AddAttribute(97, "class", "d-supacc-writeoff");
        __builder.AddMarkupContent(98, "<label for=\"sa-reason\">سبب الخصم — مطلوب</label>\r\n        <span></span>\r\n        ");
        __builder.OpenElement(99, "input");
        __builder.AddAttribute(100, "id", "sa-reason");
        __builder.AddAttribute(101, "value", Vm.DiscountReasonAr);
        __builder.AddAttribute(102, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Vm.DiscountReasonAr = Text(e)));
        __builder.CloseElement();
        __builder.AddMarkupContent(103, "\r\n        ");
        __builder.OpenComponent<Btn>(104);
        __builder.AddComponentParameter(105, "Text", "خصم تسديد — بلا نقد");
        __builder.AddComponentParameter(106, "Class", "d-w180");
        __builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create(this, WriteOffAsync));
        // The button is enabled only when both the view-model's CanWriteOff flag and Can on
        // WriteOffCommand are true.
        __builder.AddComponentParameter(108, "Disabled", !Vm.CanWriteOff || !Can(Vm.WriteOffCommand));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(109, "\r\n\r\n    ");
        __builder.OpenElement(110, "div");
        __builder.AddAttribute(111, "class", "d-mt-10");
        __builder.AddMarkupContent(112, "<div class=\"muted\">الدفع نقدًا يخرج من درج الورديّة ويُطرح من النقد المتوقّع. الحوالة والصكّ والبطاقة لا تمسّ الدرج.</div>");
        // The message block appears only when MessageAr is non-empty, while CareBanner is always
        // given ErrorMessageAr as it stands.
        if (!string.IsNullOrEmpty(Vm.MessageAr))
        {
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "ok-text");
            __builder.AddContent(115, Vm.MessageAr);
            __builder.CloseElement();
        }
        __builder.OpenComponent<CareBanner>(116);
        __builder.AddComponentParameter(117, "Text", Vm.ErrorMessageAr);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Wires the approval prompt once per view-model. If the view-model is already in Wired, it
    /// keeps its existing object, so a second view over it writes into the object the existing
    /// closure reads. Otherwise, if it has no prompt, a new PromptSentence is stored in Wired,
    /// which keeps it only as long as the view-model is alive. ApprovalPrompt is then set to a
    /// closure that reads sentence.Ar each time it is called, not when it is built.
    /// </summary>
    protected override void OnViewModelSet()
    {
        if (Wired.TryGetValue(Vm, out var existing))
        {
            _sentence = existing;
            return;
        }
        if (Vm.ApprovalPrompt is null)
        {
            var sentence = new PromptSentence();
            Wired.Add(Vm, sentence);
            _sentence = sentence;
            // The prompter is fetched from Session once, here, and captured by the closure for all
            // later prompts.
            IApprovalPrompter prompter = Session.Get<IApprovalPrompter>();
            Vm.ApprovalPrompt = () => prompter.PromptAsync(sentence.Ar);
        }
    }

    /// <summary>
    /// Loading starts only after the first render, so the first paint shows whatever the view-model
    /// holds before LoadAsync, and later renders don't reload.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await Vm.LoadAsync();
    }

    private void OnSupplierChosen(ChangeEventArgs e)
    {
        // Only an integer from 0 to Count-1 changes the selection. The -1 placeholder or an
        // unparsable value leaves SelectedSupplier as it was. Choosing the option with value 2
        // selects Vm.Suppliers[2].
        if (int.TryParse(Text(e), out int row) && row >= 0 && row < Vm.Suppliers.Count)
            Vm.SelectedSupplier = Vm.Suppliers[row];
    }

    private Task PayAsync()
    {
        // Ar must be set before Run. The prompt closure reads Ar at the moment it is called, so
        // reversing the two steps could show the text left by the previous button.
        if (_sentence is not null) _sentence.Ar = PaySentenceAr;
        return Run(Vm.PayCommand);
    }

    private Task WriteOffAsync()
    {
        // Same order as PayAsync: the write-off text is placed in the shared object before the
        // command can raise the prompt.
        if (_sentence is not null) _sentence.Ar = WriteOffSentenceAr;
        return Run(Vm.WriteOffCommand);
    }

    /// <summary>
    /// Used by every input handler: a null event value becomes an empty string, and any other value
    /// becomes its ToString text.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// A mutable holder for the prompt text, shared by this view and the ApprovalPrompt closure.
    /// Because both hold the same object, a later assignment to Ar reaches a closure that was built
    /// earlier.
    /// </summary>
    private sealed class PromptSentence
    {
        public string Ar { get; set; } = PaySentenceAr;
    }
}
