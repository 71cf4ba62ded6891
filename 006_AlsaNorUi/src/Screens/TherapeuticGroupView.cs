/*
 * Renders the therapeutic naming screen as three linked panes: a table of systems, a table of the
 * selected system's paths and a table of drugs, followed by a status line and an error banner.
 * Clicking a system or path row writes that row's object into Vm.SelectedSystem or
 * Vm.SelectedPath. The next render reads Paths and Drugs back from the view model, so the
 * dependent lists come from the view model and not from this view. Data is loaded by running
 * LoadCommand once, after the first render.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class TherapeuticGroupView : VmView<TherapeuticGroupViewModel>
{
    private const string SystemsHead =
        "<thead><tr><th style=\"width:240px\">الجهاز</th><th>أدوية</th></tr></thead>";

    private const string PathsHead =
        "<thead><tr><th style=\"width:250px\">الفرع</th><th>أدوية</th></tr></thead>";

    private const string DrugsHead =
        "<thead><tr><th style=\"width:260px\">الدواء</th><th style=\"width:120px\">الشكل</th>" +
        "<th style=\"width:110px\">التركيز</th><th></th></tr></thead>";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-tab d-pad-16");
        __builder.AddMarkupContent(2, "<h1 class=\"h-screen mb-8\">التسمية العلاجيّة</h1>\n");
        __builder.OpenComponent<CareBanner>(3);
        __builder.AddComponentParameter(4, "Text", TherapeuticGroupViewModel.ScopeNoticeAr);
        __builder.AddComponentParameter(5, "Class", "d-mb-12");
        __builder.CloseComponent();

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "d-thera-body");

        NodeTable(__builder, 8, SystemsHead, Vm.Systems, Vm.SelectedSystem,
                  system => Vm.SelectedSystem = system, Vm.Systems.Count == 0,
                  "لا تصنيفَ محمَّل",
                  "التصنيفُ يصل مع قوائم الأدوية المرفقة. حمِّلها من «الاستيراد والأسعار» ليظهر هنا.");

        NodeTable(__builder, 9, PathsHead, Vm.Paths, Vm.SelectedPath,
                  path => Vm.SelectedPath = path, Vm.Paths.Count == 0,
                  "اختر جهازًا",
                  "تظهر هنا فروعُه كما كتبتها الجهةُ المُصدِرة — بعضُها بلا فروعٍ أصلًا، وذلك في البيانات لا في العرض.");

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "table-wrap d-fill");
        __builder.OpenElement(12, "table");
        __builder.AddAttribute(13, "class", "care-table");
        __builder.AddMarkupContent(14, DrugsHead);
        __builder.OpenElement(15, "tbody");
        // Drug rows are keyed by the line object itself, so Blazor matches rows across renders by
        // that key. Two equal lines in one list would form a duplicate key, which Blazor rejects.
        foreach (var line in Vm.Drugs)
        {
            __builder.OpenElement(16, "tr");
            __builder.SetKey(line);
            ScreenParts.AutoDirCell(__builder, 17, "ellipsis", line.NameAr);
            ScreenParts.Cell(__builder, 18, "ellipsis", line.FormAr);
            ScreenParts.AutoDirCell(__builder, 19, "ellipsis", line.StrengthAr);
            ScreenParts.Cell(__builder, 20, "ellipsis", line.StateAr);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        // The drugs pane is built inline rather than through NodeTable because its rows have four
        // columns and no click handler. Its state block shows whenever Drugs is empty.
        ScreenParts.StateBlock(__builder, 21, Vm.Drugs.Count == 0, "اختر فرعًا",
            "تظهر هنا أدويتُه، ويُكتب «في أصنافك» بجانب ما سبق أن سحبتَه إلى مخزنك.");
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "d-mt-12");
        // The status line appears only when StatusAr has non-whitespace text. The error banner
        // below is always created and receives ErrorMessageAr unchanged.
        if (!string.IsNullOrWhiteSpace(Vm.StatusAr))
            ScreenParts.Div(__builder, 24, null, Vm.StatusAr);
        __builder.OpenComponent<CareBanner>(25);
        __builder.AddComponentParameter(26, "Text", Vm.ErrorMessageAr);
        __builder.AddComponentParameter(27, "Class", "mt-8");
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    /// <summary>
    /// Like ScreenParts.ReviewTable, this wraps its output in a region so inner sequences restart
    /// at 0, but its rows are clickable and keyed by node. The selected row is found with the
    /// static object.Equals, so a null selection marks no row. A match gives the class "clickable
    /// selected"; any other row gets "clickable " with a trailing space.
    /// </summary>
    private void NodeTable(RenderTreeBuilder builder, int sequence, string headMarkup,
                           IEnumerable<TherapeuticNodeLine> nodes, object? selected,
                           Action<TherapeuticNodeLine> select, bool empty,
                           string emptyTitle, string emptyDetail)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-wrap d-fill");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "care-table");
        builder.AddMarkupContent(4, headMarkup);
        builder.OpenElement(5, "tbody");
        foreach (var node in nodes)
        {
            builder.OpenElement(6, "tr");
            builder.AddAttribute(7, "class", "clickable " + (Equals(node, selected) ? "selected" : null));
            // Each foreach iteration has its own node variable, so every row's callback selects
            // the node that row was rendered from.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => select(node)));
            builder.SetKey(node);
            ScreenParts.AutoDirCell(builder, 9, "ellipsis d-pre", node.LabelAr);
            ScreenParts.Cell(builder, 10, "num ltr", node.CountAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        ScreenParts.StateBlock(builder, 11, empty, emptyTitle, emptyDetail);
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs LoadCommand through the base Run helper once, after the first render. Until it
        // completes, the tables show whatever the view model already holds, including their
        // empty-state blocks if the lists are empty.
        if (firstRender) await Run(Vm.LoadCommand);
    }
}
