/*
 * Shows one prescription's check for a repeated active ingredient, driven by a
 * ClinicalLayerViewModel. After the first render the load command fills Vm.Queue. Choosing a
 * prescription only sets Vm.Selected, and the check runs only when the user presses the check
 * button, whose disabled state follows Vm.CanCheck. The results are shown as a findings table, an
 * empty-state block, a verdict coloured by Vm.VerdictIsWarning, a list of unchecked notices and an
 * error banner.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// شاشة الطبقة السريريّة — فحصُ التكرار داخل وصفةٍ واحدة.
/// </summary>
/// <remarks>
/// <para>
/// الفحصُ لا يُطلقُ عند اختيار الوصفة. يطلقه زرٌّ صريحٌ — فلا يبدو الجواب «صفرًا» صادقًا تحت
/// الصمت.
/// </para>
/// <para>
/// <b>لا تعارض</b>: فحصُ التعارض يحتاج قاعدةَ بياناتٍ مُعتمَدةً ومُحدَّثة، ولا توجد في هذا
/// الإصدار. فالشاشة تكشف التكرارَ داخل الوصفة وتعلن هذا النقصَ بجملةٍ صريحة — ولا تسمح
/// للخلوّ بأن يُقرأ على أنّه «لا تعارض».
/// </para>
/// </remarks>
public class ClinicalLayerView : VmView<ClinicalLayerViewModel>
{
    /// <summary>
    /// Same rendering scheme as the other screens: fixed sequence numbers per position, with keys
    /// inside the loops so items are matched across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "b-pane");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "mb-8");
        __builder.AddMarkupContent(4, "<h1 class=\"h-screen\">الطبقة السريريّة</h1>\r\n        ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "b-notice tone-warn bold mt-8");
        __builder.AddContent(7, "هذه الشاشة تكشف **تكرار المادّة الفعّالة** في وصفةٍ واحدة — صنفان يحملان الدواءَ نفسَه. ولا تفحص **تعارض الأدوية**: فحصُ التعارض يحتاج قاعدةَ بياناتٍ مُعتمَدةً ومُحدَّثة، ولا توجد في هذا الإصدار. لا تقرأ خلوَّ هذه الشاشة على أنّه «لا تعارض».");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n\r\n    ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "row mb-8");
        __builder.OpenElement(11, "select");
        __builder.AddAttribute(12, "class", "grow compact");
        __builder.AddAttribute(13, "aria-label", "الوصفة");
        // The selected prescription id as text, or an empty string when none is selected. The
        // empty string matches the blank option below.
        __builder.AddAttribute(14, "value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(((string)(Vm.Selected?.PrescriptionId.ToString() ?? string.Empty))));
        // Selecting here does not start the check. OnPrescriptionChanged only updates Vm.Selected.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(15, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, (System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>)(OnPrescriptionChanged)));
        __builder.OpenElement(16, "option");
        // Adds a value attribute with no given value, so this blank option's text matches no
        // prescription id and choosing it clears the selection.
        __builder.AddAttribute(17, "value");
        __builder.CloseElement();
        foreach (ClinicalQueueLine queued in Vm.Queue)
        {
            __builder.OpenElement(18, "option");
            __builder.AddAttribute(19, "value", ((object)(queued.PrescriptionId)));
            // Options are keyed by prescription id, so Vm.Queue must not hold two lines with the
            // same id, or rendering throws.
            __builder.SetKey((object)(queued.PrescriptionId));
            __builder.AddContent(20, queued.LabelAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n        ");
        __builder.OpenComponent<AlsaNor.Ui.Components.Btn>(22);
        __builder.AddComponentParameter(23, "Class", "b-btn-150");
        __builder.AddComponentParameter(24, "Text", "افحص الوصفة");
        __builder.AddComponentParameter(25, "Command", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Windows.Input.ICommand>(((System.Windows.Input.ICommand)(Vm.CheckCommand))));
        // The button is disabled whenever CanCheck is false, on top of whatever the command itself
        // allows.
        __builder.AddComponentParameter(26, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(((bool)(!Vm.CanCheck))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n\r\n    ");
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "table-wrap b-pane-list");
        __builder.OpenElement(30, "table");
        __builder.AddAttribute(31, "class", "care-table");
        __builder.AddMarkupContent(32, "<thead><tr><th style=\"width:220px\">المادّة الفعّالة</th>\r\n                    <th style=\"width:440px\">الأصناف التي تحملها</th>\r\n                    <th style=\"width:100px\">العدد</th></tr></thead>\r\n            ");
        __builder.OpenElement(33, "tbody");
        foreach (DuplicateFindingLine finding in Vm.Findings)
        {
            __builder.OpenElement(34, "tr");
            // Each finding row is keyed by its object, so rows stay matched to their elements when
            // a new check replaces the list.
            __builder.SetKey((object)(finding));
            __builder.OpenElement(35, "td");
            __builder.AddAttribute(36, "class", "bold");
            __builder.AddContent(37, finding.IngredientNameAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\r\n                        ");
            __builder.OpenElement(39, "td");
            __builder.AddContent(40, finding.CarriersAr);
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\r\n                        ");
            __builder.OpenElement(42, "td");
            __builder.AddContent(43, finding.CountAr);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\r\n        ");
        __builder.OpenComponent<AlsaNor.Ui.Components.CareStateBlock>(45);
        // The empty state shows whenever there are zero findings. That covers both a check that
        // found nothing and no check having been run, which is why its wording does not claim the
        // prescription is clean.
        __builder.AddComponentParameter(46, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(((bool)(Vm.Findings.Count == 0))));
        __builder.AddComponentParameter(47, "Title", "لا تكرارَ معروضًا");
        __builder.AddComponentParameter(48, "Detail", "اختر وصفةً واضغط «افحص الوصفة». والنتيجةُ الفارغة تعني ما تقوله الجملةُ تحتها — وقد تعني أنّه لم يُفحَص شيء.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\r\n\r\n    ");
        __builder.OpenElement(50, "div");
        __builder.AddAttribute(51, "class", "mt-8");
        // The verdict appears only when set. Its class switches on VerdictIsWarning, giving "bold
        // danger-text" when true and "bold ok-text" otherwise.
        if (!string.IsNullOrEmpty(Vm.VerdictAr))
        {
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "bold " + (Vm.VerdictIsWarning ? "danger-text" : "ok-text"));
            __builder.AddContent(54, Vm.VerdictAr);
            __builder.CloseElement();
        }
        // Each unchecked notice is shown as its own muted line, and the wrapper is left out when
        // the list is empty.
        if (Vm.Unchecked.Count > 0)
        {
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "col gap-4 mt-8");
            foreach (string notice in Vm.Unchecked)
            {
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "muted");
                __builder.AddContent(59, notice);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\r\n    ");
        __builder.OpenComponent<AlsaNor.Ui.Components.CareBanner>(61);
        __builder.AddComponentParameter(62, "Class", "mt-8");
        __builder.AddComponentParameter(63, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(((string)(Vm.ErrorMessageAr))));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Finds the queued line whose id text equals the chosen value and takes the first match. The
    /// blank option, or a value not in the queue, sets Vm.Selected to null.
    /// </summary>
    private void OnPrescriptionChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        string? key = e.Value?.ToString() ?? string.Empty;
        Vm.Selected = Vm.Queue.FirstOrDefault(q => q.PrescriptionId.ToString() == key);
    }

    /// <summary>
    /// Loading waits until after the first render and happens only once. The first paint therefore
    /// shows an empty queue and the empty-state block until LoadCommand, run through the base Run
    /// helper with a null parameter, fills it. Later renders do not reload.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Run(Vm.LoadCommand, null);
        }
    }
}
