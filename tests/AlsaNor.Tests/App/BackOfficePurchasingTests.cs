using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>The purchasing screens through their view models, gateways and a real database.</summary>
public sealed class BackOfficePurchasingTests
{
    private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task A_delivery_is_received_into_stock_and_the_same_invoice_number_is_refused_the_second_time()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IPosCatalogue, ItemStoreCatalogue>();
            services.AddSingleton<IReceivingGateway, ReceivingGateway>();
            services.AddSingleton<ReceivingViewModel>();
        });
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var vm = rig.Get<ReceivingViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;

        async Task PostAsync(string qty)
        {
            await vm.LoadCommand.ExecuteAsync(null);
            vm.SelectedSupplier = Assert.Single(vm.Suppliers, s => s.SupplierId == supplier.SupplierId);
            vm.SupplierInvoiceNo = "INV-1";
            vm.InvoiceDateText = Today;
            vm.SelectedItem = await rig.Get<ItemStore>().ReadAsync(itemId);
            (vm.BatchNo, vm.ExpiryText, vm.QtyText, vm.UnitCostText, vm.SalePriceText) = ("L1", "2030-01", qty, "100", "250");
            vm.AddLineCommand.Execute(null);
            await vm.PostCommand.ExecuteAsync(null);
        }

        await PostAsync("40");
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("رُحّلت الفاتورة", vm.SummaryAr);
        Assert.Equal(40, await rig.OnHandAsync(itemId));

        await PostAsync("20");
        Assert.Contains("INV-1", vm.ErrorMessageAr);
        Assert.Single(vm.Lines);
        Assert.Equal(40, await rig.OnHandAsync(itemId));
    }
}
