/*
 * Renders the sync review screen from a SyncReviewViewModel: a heading, the projection warning,
 * status lines from Vm.Status, error text, enrolment and refresh buttons, an emergency bypass
 * panel, and three review tables for the pending queue, server conflicts and quarantined
 * operations. Values are read both from Vm and from its nested Status model, which is why
 * OnViewModelSet passes Status to Watch. The tree uses fixed sequence numbers 0 to 39, one per
 * element, attribute or helper call. Conditional blocks therefore keep the same numbers whether or
 * not they render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class SyncReviewView : VmView<SyncReviewViewModel>
{
    /// <summary>
    /// The queue and conflict headers have four columns, matching ReviewTable with withValue false.
    /// QuarantineHead has five because the quarantine table is rendered with withValue true.
    /// </summary>
    private const string QueueHead =
        "<thead><tr><th style=\"width:140px\">منذ</th><th style=\"width:150px\">النوع</th>" +
        "<th style=\"width:420px\">التفاصيل</th><th style=\"width:200px\">الحالة</th></tr></thead>";

    private const string ConflictHead =
        "<thead><tr><th style=\"width:140px\">منذ</th><th style=\"width:150px\">النوع</th>" +
        "<th style=\"width:420px\">السبب</th><th style=\"width:200px\">التصنيف</th></tr></thead>";

    private const string QuarantineHead =
        "<thead><tr><th style=\"width:140px\">منذ</th><th style=\"width:150px\">النوع</th>" +
        "<th style=\"width:360px\">سبب الرفض</th><th style=\"width:140px\">القيمة</th>" +
        "<th style=\"width:150px\">التصنيف</th></tr></thead>";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "screen syr");
        __builder.AddMarkupContent(2,
            "<div class=\"col gap-4\"><h1 class=\"h-screen\">المزامنة</h1>\n" +
            "<div class=\"muted\">ما لم يصل إلى السحابة بعد، وما رفضه الخادم. لا يوجد زرّ لمسح الطابور: فقدان عملية بضغطة واحدة هو ما تمنعه هذه الشاشة.</div></div>\n");

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "syr-projection");
        ScreenParts.Div(__builder, 5, "bold", SyncReviewViewModel.ProjectionWarningTitleAr);
        ScreenParts.Div(__builder, 6, "mt-8", SyncReviewViewModel.ProjectionWarningBodyAr);
        __builder.CloseElement();

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "col gap-4");
        ScreenParts.Div(__builder, 9, "bold", Vm.Status.StatusTextAr);
        ScreenParts.Div(__builder, 10, null, Vm.Status.LastPushAr);
        ScreenParts.Div(__builder, 11, null, Vm.Status.LastPullAr);
        ScreenParts.Div(__builder, 12, null, Vm.Status.OldestPendingAr);
        __builder.CloseElement();

        // The error div exists only while Vm.HasError is true; sequence 13 stays reserved when it
        // is absent.
        if (Vm.HasError)
            ScreenParts.Div(__builder, 13, "danger-text", Vm.ErrorAr);

        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "row end");
        ScreenParts.Button(__builder, 16, SyncReviewViewModel.OpenEnrolmentAr, Vm.OpenEnrolmentCommand, "syr-enrol");
        ScreenParts.Button(__builder, 17, "تحديث", Vm.LoadCommand, "syr-refresh", skipTab: true);
        __builder.CloseElement();

        // The whole emergency panel, including the confirmation input and the bypass button, is
        // rendered only while Vm.Status.CanAuthoriseEmergencyBypass is true.
        if (Vm.Status.CanAuthoriseEmergencyBypass)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "syr-emergency col");
            __builder.AddMarkupContent(20, "<h2 class=\"h-section\">وضع الطوارئ</h2>\n");
            ScreenParts.Div(__builder, 21, null, SyncReviewViewModel.EmergencyConsequenceAr);
            __builder.AddMarkupContent(22, "<div class=\"muted\">اكتب كلمة «موافق» للتأكيد، ثم أدخل رمز المالك.</div>\n");

            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "row end");
            __builder.OpenElement(25, "input");
            __builder.AddAttribute(26, "class", "syr-confirm");
            __builder.AddAttribute(27, "value", Vm.Status.EmergencyConfirmation);
            // Writes the box text into Vm.Status.EmergencyConfirmation on every keystroke, turning
            // a null event value into an empty string. The value attribute above echoes the stored
            // text back on the next render.
            __builder.AddAttribute(28, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Vm.Status.EmergencyConfirmation = e.Value?.ToString() ?? string.Empty));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "row end");
            // This view does not check the typed confirmation before the command runs; the button
            // simply binds AuthoriseEmergencyBypassCommand and is skipped by tab navigation.
            ScreenParts.Button(__builder, 31, "تجاوز الاسترجاع (يتطلب رمز المالك)",
                               Vm.Status.AuthoriseEmergencyBypassCommand, "syr-bypass", skipTab: true);
            __builder.CloseElement();

            if (!string.IsNullOrEmpty(Vm.Status.EmergencyMessageAr))
                ScreenParts.Div(__builder, 32, null, Vm.Status.EmergencyMessageAr);
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(33, "<h2 class=\"h-section syr-head\">العناصر المعلّقة</h2>");
        if (!string.IsNullOrEmpty(Vm.QueueTruncationAr))
            ScreenParts.Div(__builder, 34, "small muted", Vm.QueueTruncationAr);
        // Only the quarantine table passes withValue true. Each call sets empty from its own
        // list's Count, so a table's state block appears exactly when that list has no rows.
        ScreenParts.ReviewTable(__builder, 35, QueueHead, Vm.Queue, false, Vm.Queue.Count == 0,
            "لا شيءَ ينتظر الرفع",
            "كلُّ ما سُجِّل على هذا الجهاز رُفع. يظهر السطر هنا بين لحظةِ حدوثه ولحظةِ وصوله.");

        __builder.AddMarkupContent(36, "<h2 class=\"h-section syr-head bold\">سجل المراجعة — ما رفضه الخادم</h2>\n");
        ScreenParts.ReviewTable(__builder, 37, ConflictHead, Vm.Conflicts, false, Vm.Conflicts.Count == 0,
            "لا تعارضَ بين الأجهزة",
            "يظهر هنا ما عدّله جهازان معًا بسببه وتصنيفه، ليُحسم بيدِ إنسانٍ لا بالصمت.");

        __builder.AddMarkupContent(38, "<h2 class=\"h-section syr-head\">العمليات المحجورة</h2>\n");
        ScreenParts.ReviewTable(__builder, 39, QuarantineHead, Vm.Quarantine, true, Vm.Quarantine.Count == 0,
            "لا سطرَ مرفوض",
            "ما يرفضه الخادمُ يُحجَز هنا بقيمته وسببِ رفضه، بدل أن يضيع صامتًا.");

        __builder.CloseElement();
    }

    /// <summary>
    /// Passes Vm.Status to the base class's Watch, since much of this screen reads Status members
    /// rather than members of Vm itself.
    /// </summary>
    protected override void OnViewModelSet()
        => Watch(Vm.Status);
}
