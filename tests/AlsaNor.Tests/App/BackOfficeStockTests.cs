using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Tests.App;

/// <summary>The item and stock screens through their view models, gateways and a real database.</summary>
public sealed class BackOfficeStockTests
{
    [Fact]
    public async Task An_item_is_created_from_the_item_card_and_a_second_card_with_its_barcode_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IItemCardGateway, ItemCardGateway>();
            services.AddSingleton<ItemCardViewModel>();
        });
        var vm = rig.Get<ItemCardViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;

        async Task SaveAsync()
        {
            vm.NewCardCommand.Execute(null);
            (vm.NameAr, vm.Barcode, vm.BaseUnitCode, vm.UnitsPerPackText) = ("أموكسيسيلين", "6291234567890", "capsule", "20");
            (vm.PackPriceText, vm.UnitPriceText) = ("5000", "250");
            await vm.SaveCommand.ExecuteAsync(null);
        }

        await SaveAsync();
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        var card = await rig.Get<ItemStore>().FindByBarcodeAsync("6291234567890");
        Assert.Equal(("أموكسيسيلين", 5_000_000L), (card!.NameAr, card.PackSalePriceMilli));
        Assert.True(vm.IsEditing);
        Assert.Equal(card.Sku, vm.EditingSku);

        await SaveAsync();
        Assert.StartsWith("الباركود مسجَّل مسبقًا", vm.ErrorMessageAr);
    }

    [Fact]
    public async Task A_stock_count_is_posted_and_the_shelf_quantity_becomes_the_stock()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IStockCountGateway, StockCountGateway>();
            services.AddSingleton<StockCountViewModel>();
        });
        var (itemId, _) = await rig.StockedItemAsync();
        var vm = rig.Get<StockCountViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;

        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal("افتح جلسة جرد أولًا.", vm.ErrorMessageAr);

        await vm.OpenSessionCommand.ExecuteAsync(null);
        vm.SelectedLine = Assert.Single(vm.Lines);
        vm.CountedQtyText = "38";
        await vm.RecordCountCommand.ExecuteAsync(null);
        await vm.PostCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("رُحِّل الجرد", vm.SummaryAr);
        Assert.Equal(38, await rig.OnHandAsync(itemId));
        Assert.Null(vm.SessionId);
    }
}
