/*
 * Asks for a name for the invoice being held and closes the dialog with that name, trimmed. The
 * input writes every keystroke into _label, so HoldAsync always reads the latest text, whether it
 * is reached through the frame's Enter handler or the primary button. The cancel button calls
 * Dialog.Cancel instead of returning a name.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// تسميةُ الفاتورة قبل تعليقها — الاسمُ الذي يُعرَف به الصفُّ عند الاسترجاع.
/// </summary>
public class HoldLabelDialog : ComponentBase
{
    [Parameter] public DialogReference Dialog { get; set; } = null!;

    /// <summary>
    /// The label starts empty and its length is never checked, so confirming without typing closes
    /// the dialog with an empty string.
    /// </summary>
    private string _label = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogFrame>(0);
        builder.AddComponentParameter(1, "Dialog", Dialog);
        builder.AddComponentParameter(2, "Title", "تعليق الفاتورة");
        builder.AddComponentParameter(3, "Size", "narrow");
        builder.AddComponentParameter(4, "OnEnter", (Func<Task<bool>>)HoldAsync);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(13, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder body)
    {
        body.AddMarkupContent(6, "<div class=\"sa-lead\">اسمٌ تعرف به الفاتورة عند استرجاعها — اسم الزبون مثلًا.</div>\n");
        body.AddMarkupContent(7, "<div class=\"sa-field-head\">الاسم</div>\n");
        body.OpenElement(8, "input");
        body.AddAttribute(9, "autocomplete", "off");
        body.AddAttribute(10, "autofocus");
        // The value is bound one way. The oninput handler below copies each change into _label, so
        // a re-render writes back the same text rather than an older one.
        body.AddAttribute(11, "value", _label);
        body.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _label = e.Value?.ToString() ?? string.Empty; }));
        body.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<Btn>(14);
        footer.AddComponentParameter(15, "Kind", "primary");
        footer.AddComponentParameter(16, "Text", "تعليق");
        footer.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, (Func<Task>)HoldAsync));
        footer.CloseComponent();
        footer.AddMarkupContent(18, "\n");
        footer.OpenComponent<Btn>(19);
        footer.AddComponentParameter(20, "Text", "إلغاء");
        footer.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create(this, () => { Dialog.Cancel(); }));
        footer.CloseComponent();
    }

    private Task<bool> HoldAsync()
    {
        // Trimming removes leading and trailing whitespace, so a label made only of spaces also
        // comes back as an empty string.
        Dialog.Close(_label.Trim());
        return Task.FromResult(true);
    }
}
