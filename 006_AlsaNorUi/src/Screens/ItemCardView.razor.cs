/*
 * After the first render, runs the catalogue load once; helpers turn change-event values into text
 * and into the catalogue choice they match.
 */
using Microsoft.AspNetCore.Components;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Ui.Screens;

public partial class ItemCardView
{
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Run(Vm.LoadCatalogueCommand, null);
        }
    }

    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    private static CatalogueChoice? Find(IEnumerable<CatalogueChoice> choices, ChangeEventArgs e)
    {
        var key = Text(e);
        // Matches by comparing Id strings, and returns null when no choice matches.
        return choices.FirstOrDefault(c => c.Id.ToString() == key);
    }
}
