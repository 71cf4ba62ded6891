/*
 * Renders a drug-finder screen with these parts: a search box that runs the view model's search on
 * Enter or from the button, an error banner, a chooser among matching items when there is more
 * than one, a status line, and a table of stock locations. The view keeps no state of its own.
 * Typed text goes straight into Vm.Query, and the select converts between positions in Vm.Matches
 * and Vm.SelectedItem through MatchIndex and OnMatchChosen. What the status line and table show
 * after a search or a choice comes entirely from the view model.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public class DrugLocatorView : VmView<DrugLocatorViewModel>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-tab d-pad-16");

        // خانة البحث
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-search-head");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "class", "large d-pad-x12 grow");
        // The box is bound both ways: its value is rendered from Vm.Query, and every keystroke
        // writes back to it, with a null event value stored as an empty string.
        builder.AddAttribute(6, "value", Vm.Query);
        builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => { Vm.Query = e.Value?.ToString() ?? string.Empty; }));
        // Enter in the box starts the search, so the button is not needed from the keyboard.
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnQueryKey));
        builder.AddAttribute(9, "aria-label", "اسم الدواء");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.OpenComponent<Btn>(11);
        builder.AddComponentParameter(12, "Text", "ابحث");
        builder.AddComponentParameter(13, "Class", "large d-w120");
        builder.AddComponentParameter(14, "Command", Vm.SearchCommand);
        builder.AddComponentParameter(15, "tabindex", "-1");
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\r\n        ");
        builder.AddMarkupContent(17, "<div class=\"d-title d-ms-20\">وين الدواء؟</div>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n    ");

        builder.OpenComponent<CareBanner>(19);
        builder.AddComponentParameter(20, "Tone", BannerTone.Error);
        builder.AddComponentParameter(21, "Text", Vm.ErrorMessageAr);
        builder.AddComponentParameter(22, "Class", "d-mt-12");
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\r\n\r\n    ");

        // اختيار الصنف والحالة
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "d-mt-12");
        // With zero or one match no select is rendered, so there is nothing for the user to
        // choose.
        if (Vm.Matches.Count > 1)
        {
            // Read once so the select's value and the blank-option check agree within the same
            // render.
            var selectedIndex = MatchIndex;
            builder.OpenElement(26, "select");
            builder.AddAttribute(27, "value", selectedIndex);
            builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMatchChosen));
            builder.AddAttribute(29, "aria-label", "الصنف");
            // An index of -1 (nothing selected, or a selected item not found in Matches) would
            // match no option, so a blank option with value -1 is added for the select to show.
            // Choosing it changes nothing, because OnMatchChosen rejects negative indexes.
            if (selectedIndex < 0)
            {
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", "-1");
                builder.CloseElement();
            }
            for (var i = 0; i < Vm.Matches.Count; i++)
            {
                builder.OpenElement(32, "option");
                // Option values are positions in Vm.Matches, not item identifiers; OnMatchChosen
                // turns the chosen position back into Matches[i].
                builder.AddAttribute(33, "value", i);
                builder.AddContent(34, Vm.Matches[i].NameAr);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "d-h2 muted d-mt-10");
        builder.AddContent(37, Vm.StatusAr);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n\r\n    ");

        // جدول المواقع
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "table-wrap d-mt-12 d-fill");
        builder.OpenElement(41, "table");
        builder.AddAttribute(42, "class", "care-table d-rows-arabic");
        builder.AddMarkupContent(43, "<thead><tr><th style=\"width:200px\">الموقع</th>\r\n                    <th style=\"width:130px\">تُصرف أوّلًا</th>\r\n                    <th style=\"width:120px\">الكميّة</th>\r\n                    <th style=\"width:150px\">تنتهي</th>\r\n                    <th>الدفعة</th></tr></thead>\r\n            ");
        builder.OpenElement(44, "tbody");
        foreach (var location in Vm.Locations)
        {
            builder.OpenElement(45, "tr");
            // Rows are keyed by the location object so the diff follows each entry across searches
            // instead of by position.
            builder.SetKey(location);

            builder.OpenElement(46, "td");
            builder.AddAttribute(47, "class", "d-h1 d-medium");
            builder.AddContent(48, location.WhereAr);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n                        ");

            builder.OpenElement(50, "td");
            builder.OpenComponent<CareBadge>(51);
            builder.AddComponentParameter(52, "Text", location.NextOutAr);
            builder.AddComponentParameter(53, "Tone", BadgeTone.Info);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n                        ");

            builder.OpenElement(55, "td");
            builder.AddAttribute(56, "class", "num ltr");
            builder.AddContent(57, location.QtyText);
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                        ");

            builder.OpenElement(59, "td");
            builder.AddAttribute(60, "class", "num ltr");
            builder.AddContent(61, location.ExpiryText);
            builder.CloseElement();
            builder.AddMarkupContent(62, "\r\n                        ");

            builder.OpenElement(63, "td");
            builder.AddAttribute(64, "class", "num ltr");
            builder.AddContent(65, location.BatchText);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n        ");

        builder.OpenComponent<CareStateBlock>(67);
        // Shown whenever there are no locations, including before the first search; the
        // header-only table still renders above it.
        builder.AddComponentParameter(68, "Visible", Vm.Locations.Count == 0);
        builder.AddComponentParameter(69, "Title", "لا مواقع بعد");
        builder.AddComponentParameter(70, "Detail", "اكتب اسم الدواء واضغط Enter. تظهر هنا كلُّ دفعةٍ عليها كميّة، ومعها رفُّها وتاريخُها — والأولى هي التي يصرفها البرنامج.");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// فهرس اسم الدواء المختار في قائمة التوافق.
    /// </summary>
    private int MatchIndex
    {
        get
        {
            // Gives -1 when nothing is selected, otherwise the item's position in Matches: for
            // example, 2 when the third match is selected. IndexOf also yields -1 if the selected
            // item is not in the list.
            var i = Vm.SelectedItem;
            return i is null ? -1 : Vm.Matches.IndexOf(i);
        }
    }

    private async Task OnQueryKey(KeyboardEventArgs e)
    {
        // Both the main and keypad Enter keys run the search; other keys only edit the text
        // through oninput.
        if (e.Key is "Enter" or "NumpadEnter")
            await Run(Vm.SearchCommand);
    }

    private void OnMatchChosen(ChangeEventArgs e)
    {
        // Accepts only a parsable index inside Matches. The blank option's -1, a null value, and
        // anything past the end all leave SelectedItem unchanged. With three matches, "1" selects
        // Matches[1] and "3" is ignored.
        if (int.TryParse(e.Value?.ToString(), out var i)
            && i >= 0 && i < Vm.Matches.Count)
            Vm.SelectedItem = Vm.Matches[i];
    }
}
