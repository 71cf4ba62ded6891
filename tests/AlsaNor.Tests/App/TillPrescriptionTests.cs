using AlsaNor.Core.Ids;
using AlsaNor.Desktop.ViewModels;
using static AlsaNor.Tests.App.TillRig;

namespace AlsaNor.Tests.App;

/// <summary>
/// A prescription written, reviewed and dispensed from the prescriptions screen into the sale screen, as the shell
/// hands it over, and sold against the prescription.
/// </summary>
public sealed class TillPrescriptionTests : IAsyncLifetime
{
    private TillRig _rig = null!;

    public async Task InitializeAsync() => _rig = await TillRig.StartAsync();

    public async Task DisposeAsync() => await _rig.DisposeAsync();

    [Fact]
    public async Task A_reviewed_prescription_is_dispensed_into_a_sale_that_is_sold_against_it()
    {
        await _rig.OpenShiftAsync();
        Guid item = await _rig.StockItemAsync("أموكسيسيلين", "6221234567890", 5_000 * Dinar, 10);
        PrescriptionsViewModel prescriptions = _rig.Get<PrescriptionsViewModel>();
        prescriptions.PatientNameAr = "مريم";
        prescriptions.PrescriptionDate = "2030-01-01";
        await prescriptions.NewPrescriptionAsync();
        prescriptions.ItemSearch = "أموكسيسيلين";
        await prescriptions.SearchItemsAsync();
        prescriptions.SelectedItem = Assert.Single(prescriptions.ItemMatches);
        prescriptions.QtyText = "2";
        await prescriptions.AddLineAsync();
        Assert.Equal("اكتب ما هو مكتوب في الوصفة.", prescriptions.ErrorMessageAr);
        prescriptions.WrittenText = "Amoxil 500 ×2";
        await prescriptions.AddLineAsync();
        await prescriptions.ReviewAsync();
        Assert.Equal(string.Empty, prescriptions.ErrorMessageAr);

        PrescriptionHandover? handed = null;
        prescriptions.DispenseRequested += (_, handover) => handed = handover;
        prescriptions.SelectedQueueItem = Assert.Single(prescriptions.Queue);
        prescriptions.DispensePrescription();
        PosSaleViewModel sale = _rig.Get<PosSaleViewModel>();
        await sale.DispensePrescriptionAsync(handed!.PrescriptionId, handed.Matched, handed.UnmatchedCount);

        PosBasketLine line = Assert.Single(sale.Lines);
        Assert.Equal((item, 2L), (line.ItemId, line.QtyBase));
        _rig.Dialogs.Payment = payment =>
        {
            payment.TenderedText = "10000";
            return Task.FromResult(true);
        };
        await sale.CompleteSaleCommand.ExecuteAsync(null);

        Guid saleId = Assert.IsType<Guid>(sale.LastSaleId);
        Assert.Equal(1, await _rig.ScalarAsync(
            "SELECT COUNT(*) FROM sales WHERE id = @sale AND prescription_id = @prescription;",
            ("@sale", GuidBigEndian.ToBytes(saleId)), ("@prescription", GuidBigEndian.ToBytes(handed.PrescriptionId))));
    }
}
