/*
 * Collects an approving user and that user's PIN inside a DialogFrame, then closes the dialog with
 * an (ApproverUserId, PlainPin) tuple. The select lists Approvers and is bound to _approverId,
 * which OnInitialized presets to the first entry. The password input is bound to _pin. The primary
 * button and the frame's Enter handler both run ApproveAsync, which either records a message in
 * _error for the next render or closes the dialog. The cancel button calls Dialog.Cancel. Dialog
 * must be supplied, because both paths dereference it with the null-forgiving operator.
 */
using Microsoft.AspNetCore.Components;
using AlsaNor.Data.Identity;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// "موافقة صيدلاني": pick the approving user, enter their secret PIN.
/// Result: (approver, pin) tuple to the opener.
/// </summary>
public class ApprovalPinDialog : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DialogFrame>(0);
        __builder.AddComponentParameter(1, "Dialog", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DialogReference?>(Dialog));
        __builder.AddComponentParameter(2, "Title", "موافقة صيدلاني");
        __builder.AddComponentParameter(3, "Size", "narrow");
        // ApproveAsync returns true on every path, including the two validation failures, so this
        // value does not tell the frame whether the dialog closed.
        __builder.AddComponentParameter(4, "OnEnter", new Func<Task<bool>>(ApproveAsync));
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(6, "p");
            __builder2.AddAttribute(7, "style", "line-height:28px;margin:0");
            // A null, empty or whitespace-only PromptAr falls back to the built-in prompt text.
            __builder2.AddContent(8, string.IsNullOrWhiteSpace(PromptAr) ? "اطلب من الصيدلاني إدخال رقمه السرّي للموافقة." : PromptAr);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(9, "\n        ");
            __builder2.AddMarkupContent(10, "<label class=\"field-label\">المُوافِق</label>\n        ");
            __builder2.OpenElement(11, "select");
            __builder2.AddAttribute(12, "value", BindConverter.FormatValue<Guid>(_approverId, null));
            // The binder parses the selected option's value back into a Guid and writes it to
            // _approverId.
            __builder2.AddAttribute<ChangeEventArgs>(13, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, new Action<Guid>(__value => _approverId = __value), _approverId, null));
            __builder2.SetUpdatesAttributeName("value");
            foreach (var approver in Approvers)
            {
                __builder2.OpenElement(14, "option");
                // Each option carries the user's AppUserId as its value, which is what the binder
                // parses on change.
                __builder2.AddAttribute(15, "value", approver.AppUserId);
                __builder2.AddContent(16, approver.DisplayName);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(17, "\n        ");
            __builder2.AddMarkupContent(18, "<label class=\"field-label\">الرقم السرّي</label>\n        ");
            __builder2.OpenElement(19, "input");
            __builder2.AddAttribute(20, "type", "password");
            __builder2.AddAttribute(21, "class", "ltr large");
            __builder2.AddAttribute(22, "autocomplete", "off");
            __builder2.AddAttribute(23, "autofocus");
            __builder2.AddAttribute(24, "value", BindConverter.FormatValue(_pin, null));
            // Binding on oninput instead of onchange updates _pin on every keystroke, not only
            // when the field commits its value.
            __builder2.AddAttribute<ChangeEventArgs>(25, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string?>(__value => _pin = __value!), _pin, null));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            // The message appears only after ApproveAsync has set _error. Nothing in this
            // component resets it.
            if (_error != null)
            {
                __builder2.OpenElement(26, "div");
                __builder2.AddAttribute(27, "class", "field-error");
                __builder2.AddContent(28, _error);
                __builder2.CloseElement();
            }
        }));
        __builder.AddAttribute(29, "Footer", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Btn>(30);
            __builder2.AddComponentParameter(31, "Kind", "primary");
            __builder2.AddComponentParameter(32, "Text", "موافقة");
            __builder2.AddComponentParameter(33, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, new Func<Task>(ApproveAsync))));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(34, "\n        ");
            __builder2.OpenComponent<Btn>(35);
            __builder2.AddComponentParameter(36, "Text", "إلغاء");
            __builder2.AddComponentParameter(37, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, new Action(() => Dialog!.Cancel()))));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [Parameter] public DialogReference? Dialog { get; set; }
    [Parameter] public string? PromptAr { get; set; }
    [Parameter] public IReadOnlyList<SignedInUser> Approvers { get; set; } = Array.Empty<SignedInUser>();

    private Guid _approverId;
    private string _pin = string.Empty;
    private string? _error;

    protected override void OnInitialized()
    {
        // With an empty Approvers list, _approverId stays Guid.Empty, so ApproveAsync shows the
        // choose-approver message instead of closing.
        if (Approvers.Count > 0) _approverId = Approvers[0].AppUserId;
    }

    private Task<bool> ApproveAsync()
    {
        if (_approverId == Guid.Empty)
        {
            _error = "اختر المُوافِق أولًا.";
            return Task.FromResult(true);
        }
        // Only a zero-length PIN is rejected here. A PIN made only of spaces passes through
        // unchanged.
        if (_pin.Length == 0)
        {
            _error = "أدخل الرقم السرّي.";
            return Task.FromResult(true);
        }
        // The tuple is built before _pin is cleared. Strings are immutable, so the result keeps
        // the typed PIN.
        var result = (ApproverUserId: _approverId, PlainPin: _pin);
        // Clearing the field means the component no longer holds the PIN after closing.
        _pin = string.Empty;
        Dialog!.Close(result);
        return Task.FromResult(true);
    }
}
