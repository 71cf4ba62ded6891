/*
 * Shows a stock-shortage dialog inside DialogFrame, drawing its content from the view model Vm
 * supplied by VmView. The body switches between an absolute-refusal notice and an adjustment
 * layout. It lists each shortage row with its quantities, and adjustable rows get a reason
 * selector and a notes box that write straight back into the row. The footer follows the same
 * split: a refusal offers only a close button; otherwise there are proceed, optional pharmacist
 * approval and cancel. Proceeding closes the dialog with true; cancelling or pressing Escape
 * closes it with false.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs
{
    public class ShortageDialog : VmView<ShortageDialogViewModel>
    {
        [Parameter] public DialogReference? Dialog { get; set; }

        /// <summary>
        /// Passed unchanged to the view model's approval command as its argument. The delegate
        /// yields an optional pair of a user id and a plain password.
        /// </summary>
        [Parameter]
        public Func<Task<(Guid UserId, string PlainPassword)?>>? ApprovalPrompt { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DialogFrame>(0);
            builder.AddComponentParameter(1, "Dialog", Dialog);
            builder.AddComponentParameter(2, "Title", "نقص في الرصيد");
            builder.AddComponentParameter(3, "Size", "wide");
            // Escape takes the same path as the cancel button and closes the dialog with false.
            builder.AddComponentParameter(4, "OnEscape", new Func<Task>(CancelAsync));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderBody);
            builder.AddComponentParameter(6, "Footer", (RenderFragment)RenderFooter);
            builder.CloseComponent();
        }

        private void RenderBody(RenderTreeBuilder b)
        {
            // An absolute refusal replaces the adjustment header. It also suppresses the reason
            // editors, the approval status, and every footer button except close.
            if (Vm.IsRefusedAbsolutely)
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "sa-refusal");
                b.AddMarkupContent(2, "<h3 class=\"h-dialog sa-on-color\">ممنوع الصرف — دواء منتهي الصلاحية</h3>\n");
                b.OpenElement(3, "div");
                b.AddAttribute(4, "class", "sa-on-color mt-8");
                b.AddContent(5, Vm.RefusalNoteAr);
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.OpenElement(6, "div");
                b.AddAttribute(7, "class", "sa-adjust-head");
                b.AddMarkupContent(8, "<h3 class=\"h-dialog\">نقص في الرصيد المسجَّل — تعديل بتوقيعك</h3>\n");
                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "mt-8");
                b.AddContent(11, Vm.SignatureLineAr);
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "sa-short-rows");
            foreach (var row in Vm.Rows)
            {
                b.OpenElement(14, "div");
                b.AddAttribute(15, "class", "sa-short-row");
                // Keying by the row object lets diffing match each block, including its select and
                // input, to the same row when the list changes, rather than matching by position.
                b.SetKey(row);

                b.OpenElement(16, "div");
                b.AddAttribute(17, "class", "row");
                b.OpenElement(18, "span");
                b.AddAttribute(19, "class", "bold grow");
                b.AddContent(20, row.ItemNameAr);
                b.CloseElement();
                b.AddMarkupContent(21, "\n");
                // Each quantity gets its own even sequence number because the helper opens a
                // region there. The odd numbers in between hold the separators.
                RenderQuantity(b, 22, "المطلوب ", row.RequestedQtyBase, null);
                b.AddMarkupContent(23, "\n");
                RenderQuantity(b, 24, "المتاح ", row.AvailableQtyBase, null);
                b.AddMarkupContent(25, "\n");
                RenderQuantity(b, 26, "الفرق ", row.ShortfallQtyBase, "bold");
                b.CloseElement();

                b.AddMarkupContent(27, "\n");
                b.OpenElement(28, "div");
                b.AddAttribute(29, "class", "mt-8");
                b.AddContent(30, row.MessageAr);
                b.CloseElement();

                if (row.IsAdjustable && !Vm.IsRefusedAbsolutely)
                {
                    // The region restarts sequence numbering inside RenderReasonEditor, so its
                    // numbers 0 to 18 cannot clash with the row's own numbers.
                    b.OpenRegion(31);
                    RenderReasonEditor(b, row);
                    b.CloseRegion();
                }

                b.CloseElement();
            }
            b.CloseElement();

            if (!Vm.CanProceed)
            {
                b.OpenElement(32, "div");
                b.AddAttribute(33, "class", "bold");
                // pre-line keeps any line breaks in the blocking message visible.
                b.AddAttribute(34, "style", "white-space:pre-line");
                b.AddContent(35, Vm.BlockingMessageAr);
                b.CloseElement();
            }

            if (!Vm.IsRefusedAbsolutely)
            {
                b.OpenElement(36, "div");
                b.OpenElement(37, "div");
                b.AddContent(38, Vm.ApprovalStateAr);
                b.CloseElement();
                if (!string.IsNullOrEmpty(Vm.ApprovalMessageAr))
                {
                    b.OpenElement(39, "div");
                    b.AddAttribute(40, "class", "bold");
                    b.AddAttribute(41, "style", "margin-block-start:4px");
                    b.AddContent(42, Vm.ApprovalMessageAr);
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }

        private static void RenderQuantity(RenderTreeBuilder b, int sequence, string label, object value, string? cssClass)
        {
            // The region gives each call its own sequence space, so the fixed numbers 0 to 3 can
            // repeat on every call.
            b.OpenRegion(sequence);
            b.OpenElement(0, "span");
            if (cssClass is not null)
            {
                b.AddAttribute(1, "class", cssClass);
            }
            // The label is inserted as raw markup, while the value goes through AddContent, which
            // renders its string form.
            b.AddMarkupContent(2, label);
            b.AddContent(3, value);
            b.CloseElement();
            b.CloseRegion();
        }

        private void RenderReasonEditor(RenderTreeBuilder b, ShortageRow row)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "row mt-8");
            b.AddMarkupContent(2, "<span class=\"nowrap\">سبب الفرق</span>\n");

            b.OpenElement(3, "select");
            b.AddAttribute(4, "class", "compact sa-reason");
            b.AddAttribute(5, "value", row.ReasonCode);
            // The callback is created on this component, so after each change the dialog
            // re-renders. Footer state such as the proceed button's Disabled is then recomputed
            // from the updated row.
            b.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                row.ReasonCode = e.Value?.ToString() ?? string.Empty;
            }));
            b.OpenElement(7, "option");
            // This option's value is empty, so choosing it writes an empty string back to
            // ReasonCode.
            b.AddAttribute(8, "value");
            b.CloseElement();
            foreach (var choice in ShortageDialogViewModel.ReasonChoices)
            {
                b.OpenElement(9, "option");
                b.AddAttribute(10, "value", choice.Code);
                b.AddContent(11, choice.LabelAr);
                b.CloseElement();
            }
            b.CloseElement();

            b.AddMarkupContent(12, "\n");
            b.OpenElement(13, "input");
            b.AddAttribute(14, "class", "compact grow");
            b.AddAttribute(15, "autocomplete", "off");
            b.AddAttribute(16, "value", row.Notes);
            // oninput updates Notes on every keystroke rather than only when the field loses
            // focus.
            b.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                row.Notes = e.Value?.ToString() ?? string.Empty;
            }));
            b.CloseElement();
            b.CloseElement();

            // The hint is rendered after the editor row's div, not inside it.
            if (row.NeedsFreeText)
            {
                b.AddMarkupContent(18, "<div class=\"muted\" style=\"margin-block-start:4px\">«أخرى» تستلزم كتابة التفاصيل.</div>");
            }
        }

        private void RenderFooter(RenderTreeBuilder b)
        {
            // On a refusal, close is the only way out, and the return skips the other three
            // buttons.
            if (Vm.IsRefusedAbsolutely)
            {
                RenderButton(b, 0, "إغلاق", EventCallback.Factory.Create(this, (Func<Task>)CancelAsync), "primary", null);
                return;
            }

            // Sequences are spaced by ten because RenderButton uses sequence plus 1 to 5 for its
            // parameters. Numbers 20 and 40 hold the separators between buttons.
            RenderButton(b, 10, "تسجيل تعديل ومتابعة", EventCallback.Factory.Create(this, (Action)Proceed), "primary", !Vm.CanProceed);
            b.AddMarkupContent(20, "\n");
            RenderButton(b, 30, "توقيع صيدلي (اختياري)", EventCallback.Factory.Create(this, (Func<Task>)RequestApprovalAsync), null, null);
            b.AddMarkupContent(40, "\n");
            RenderButton(b, 50, "إلغاء", EventCallback.Factory.Create(this, (Func<Task>)CancelAsync), null, null);
        }

        private static void RenderButton(RenderTreeBuilder b, int sequence, string text, EventCallback onClick, string? kind, bool? disabled)
        {
            b.OpenComponent<Btn>(sequence);
            // A null kind or disabled leaves that parameter unset, so Btn keeps its defaults: Kind
            // "default" and not disabled.
            if (kind is not null)
            {
                b.AddComponentParameter(sequence + 1, "Kind", kind);
            }
            b.AddComponentParameter(sequence + 2, "Class", "large sa-short-btn");
            b.AddComponentParameter(sequence + 3, "Text", text);
            if (disabled is not null)
            {
                b.AddComponentParameter(sequence + 4, "Disabled", disabled.Value);
            }
            b.AddComponentParameter(sequence + 5, "OnClick", onClick);
            b.CloseComponent();
        }

        private void Proceed()
        {
            // Rechecked here even though the button renders disabled, so the dialog closes with
            // true only when the view model allows proceeding.
            if (!Vm.CanProceed)
            {
                return;
            }

            Dialog!.Close(true);
        }

        private Task CancelAsync()
        {
            Dialog!.Close(false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hands the caller-supplied prompt to the view model's command and returns the command's
        /// task, which Btn awaits through OnClick.
        /// </summary>
        private Task RequestApprovalAsync() =>
            Vm.RequestPharmacistApprovalCommand.ExecuteAsync(ApprovalPrompt);
    }
}
