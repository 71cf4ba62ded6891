/*
 * Static helpers that emit small Blazor render-tree fragments (a div, table cells, a Btn
 * component, a CareStateBlock and whole review tables) for the screens' hand-written
 * BuildRenderTree methods. Each helper wraps its output in OpenRegion with the caller's sequence
 * number, so its inner sequences restart at 0 without colliding with the caller's numbering, and a
 * caller spends exactly one sequence per helper call. ReviewTable composes Cell and StateBlock
 * inside that same scheme.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Screens;

/// <summary>Small render pieces shared by the screens.</summary>
internal static class ScreenParts
{
    /// <summary>
    /// Emits a div; the class attribute is left out entirely when cssClass is null, and content
    /// goes through AddContent, so strings render as text rather than markup.
    /// </summary>
    public static void Div(RenderTreeBuilder builder, int sequence, string? cssClass, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        if (cssClass != null)
            builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    public static void Cell(RenderTreeBuilder builder, int sequence, string? cssClass, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (cssClass != null)
            builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Unlike Cell, this always sets the class and wraps the content in a span with dir="auto", so
    /// the browser lays out mixed-direction text by the content's own first strong character inside
    /// a right-to-left page.
    /// </summary>
    public static void AutoDirCell(RenderTreeBuilder builder, int sequence, string cssClass, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "dir", "auto");
        builder.AddContent(4, content);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a Btn component with the given text, command and class; the tabindex parameter of -1
    /// is added only when skipTab is true and is otherwise not passed at all.
    /// </summary>
    public static void Button(RenderTreeBuilder builder, int sequence, string text, ICommand command,
                              string cssClass, bool skipTab = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Btn>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Command", command);
        builder.AddComponentParameter(3, "Class", cssClass);
        if (skipTab)
            builder.AddComponentParameter(4, "tabindex", "-1");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Always emits the CareStateBlock and passes visible as a parameter instead of skipping the
    /// component, so showing or hiding it is left to the component.
    /// </summary>
    public static void StateBlock(RenderTreeBuilder builder, int sequence, bool visible, string title, string detail)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<CareStateBlock>(0);
        builder.AddComponentParameter(1, "Visible", visible);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Detail", detail);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>One sync review table; the value column is only shown for quarantined rows.</summary>
    public static void ReviewTable(RenderTreeBuilder builder, int sequence, string headMarkup,
                                   IEnumerable<SyncReviewRow> rows, bool withValue,
                                   bool empty, string emptyTitle, string emptyDetail)
    {
        // headMarkup must have as many columns as each row: four cells, plus the value cell when
        // withValue is true. empty comes from the caller rather than being counted from rows, so
        // rows is enumerated only once here.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-wrap syr-list");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "care-table");
        builder.AddMarkupContent(4, headMarkup);
        builder.OpenElement(5, "tbody");
        // Each row carries sequences 6 to 14 repeatedly. The rows are not keyed: two queued
        // operations can read alike (same time, kind and state), and a record key would then repeat.
        foreach (var row in rows)
        {
            builder.OpenElement(6, "tr");
            Cell(builder, 7, null, row.WhenAr);
            Cell(builder, 8, null, row.WhatAr);
            Cell(builder, 9, null, row.DetailAr);
            // The value sits in its own span carrying the ltr class, instead of going through the
            // plain Cell helper used for the other columns.
            if (withValue)
            {
                builder.OpenElement(10, "td");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "ltr");
                builder.AddContent(13, row.ValueAr);
                builder.CloseElement();
                builder.CloseElement();
            }
            Cell(builder, 14, null, row.StateAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The state block sits inside the wrapper div after the table, and it is emitted whether
        // or not any rows were written.
        StateBlock(builder, 15, empty, emptyTitle, emptyDetail);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
