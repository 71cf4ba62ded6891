/*
 * Renders the compact sync status row from a SyncStatusViewModel: a severity dot, ellipsised
 * status text, an optional pending badge and a details button. Below the row it renders an
 * emergency-bypass notice and a warning banner, each only when the view model's flag for it is
 * set. The banner's buttons reuse ShowDetailsCommand and bind RefreshCommand for an immediate
 * retry.
 */
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>The one sync line, with a pending badge, and the warning banner
/// beneath it when the view model asks for one.</summary>
public class SyncStatusView : VmView<SyncStatusViewModel>
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "syncstatus col gap-4");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "row");
        __builder.OpenElement(4, "span");
        // The dot's class comes from the enum name in lower case; for example,
        // SyncSeverity.Critical gives "sev-critical".
        __builder.AddAttribute(5, "class", "sync-dot sev-" + Vm.Severity.ToString().ToLowerInvariant());
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "ellipsis");
        __builder.AddAttribute(9, "style", "max-width:460px");
        __builder.AddContent(10, Vm.StatusTextAr);
        __builder.CloseElement();
        // The badge is emitted only when HasPendingBadge is true; sequences 11 to 13 stay reserved
        // otherwise.
        if (Vm.HasPendingBadge)
        {
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", "sync-pending ltr small");
            __builder.AddContent(13, Vm.PendingBadgeAr);
            __builder.CloseElement();
        }
        // An empty span with the grow class sits between the status text and the details button.
        __builder.AddMarkupContent(14, "<span class=\"grow\"></span>\n");
        ScreenParts.Button(__builder, 15, "تفاصيل", Vm.ShowDetailsCommand, "compact");
        __builder.CloseElement();

        if (Vm.IsUnderEmergencyBypass)
        {
            __builder.AddMarkupContent(16, "<div class=\"sync-emergency bold\">تم تجاوز الاسترجاع مؤقتًا — بانتظار بيانات السحابة</div>");
        }

        if (Vm.HasBanner)
        {
            __builder.OpenElement(17, "div");
            // Concatenating null adds nothing, so a non-critical banner gets "sync-banner  row"
            // with a double space, and a critical one gets "sync-banner critical row".
            __builder.AddAttribute(18, "class",
                "sync-banner " + (Vm.Severity == SyncSeverity.Critical ? "critical" : null) + " row");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "grow");
            ScreenParts.Div(__builder, 21, "bold", Vm.BannerAr);
            ScreenParts.Div(__builder, 22, "small muted", Vm.OldestPendingAr);
            __builder.CloseElement();
            ScreenParts.Button(__builder, 23, "عرض التفاصيل", Vm.ShowDetailsCommand, "compact");
            ScreenParts.Button(__builder, 24, "إعادة المحاولة الآن", Vm.RefreshCommand, "compact");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
