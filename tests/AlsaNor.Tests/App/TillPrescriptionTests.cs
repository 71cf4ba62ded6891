/*
 * Drives the prescription screens end to end against a real database through TillRig. A
 * prescription is written and reviewed, handed to the sale screen and sold against. It is also
 * checked clinically for ingredients shared between items, and the shorthand and insurer registers
 * are made to refuse repeats. Each test gets a fresh rig from InitializeAsync, disposed
 * afterwards. Within a test the rig's view models are singletons, so each Get returns the same
 * screen. WriteAndReviewAsync is the shared setup that writes and reviews the prescription on that
 * screen.
 */
using AlsaNor.Core.Ids;
using AlsaNor.Data.Inventory;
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
        // Opens a zero-float shift for the signed-in cashier before anything is sold.
        await _rig.OpenShiftAsync();
        // Prices are in minor units: 5,000 dinars at 1,000 per dinar is 5,000,000, with ten pieces
        // put on the shelf.
        Guid item = await _rig.StockItemAsync("أموكسيسيلين", "6221234567890", 5_000 * Dinar, 10);
        PrescriptionsViewModel prescriptions = await WriteAndReviewAsync("أموكسيسيلين");

        // The handover is captured from the event the shell listens to. If DispensePrescription
        // does not raise it before the lines below, handed is still null and the dereference at
        // the sale step fails the test.
        PrescriptionHandover? handed = null;
        prescriptions.DispenseRequested += (_, handover) => handed = handover;
        prescriptions.SelectedQueueItem = Assert.Single(prescriptions.Queue);
        prescriptions.DispensePrescription();
        PosSaleViewModel sale = _rig.Get<PosSaleViewModel>();
        // The handover's fields are passed to the sale screen as the shell passes them, and the
        // basket is built from the matched lines.
        await sale.DispensePrescriptionAsync(handed!.PrescriptionId, handed.Matched, handed.UnmatchedCount);

        PosBasketLine line = Assert.Single(sale.Lines);
        // The two pieces written on the prescription land as one line for the stocked item.
        Assert.Equal((item, 2L), (line.ItemId, line.QtyBase));
        // The payment dialog is scripted to tender 10,000 dinars, exactly 2 × 5,000, and confirm.
        _rig.Dialogs.Payment = payment =>
        {
            payment.TenderedText = "10000";
            return Task.FromResult(true);
        };
        await sale.CompleteSaleCommand.ExecuteAsync(null);

        Guid saleId = Assert.IsType<Guid>(sale.LastSaleId);
        // The committed sale row must carry the prescription's id. Both ids are bound in the
        // GuidBigEndian byte form the query compares against.
        Assert.Equal(1, await _rig.ScalarAsync(
            "SELECT COUNT(*) FROM sales WHERE id = @sale AND prescription_id = @prescription;",
            ("@sale", GuidBigEndian.ToBytes(saleId)), ("@prescription", GuidBigEndian.ToBytes(handed.PrescriptionId))));
    }

    [Fact]
    public async Task The_clinical_check_finds_a_salt_carried_twice_and_lists_an_item_with_no_recorded_ingredient_as_unchecked()
    {
        // Two of the three items get the same ingredient and the third gets none. The check should
        // therefore see one duplicate and one item it could not check.
        Guid amoxil = await _rig.StockItemAsync("أموكسيل", "6221234567890", 5_000 * Dinar, 10);
        Guid augmentin = await _rig.StockItemAsync("أوجمنتين", "6221234567891", 7_000 * Dinar, 10);
        await _rig.StockItemAsync("باراسيتامول", "6221234567892", 1_000 * Dinar, 10);
        IngredientStore ingredients = _rig.Get<IngredientStore>();
        Guid amoxicillin = await ingredients.CreateAsync("Amoxicillin", "أموكسيسيلين", _rig.Owner.AppUserId);
        await ingredients.AttachAsync(amoxil, amoxicillin, 500, "mg", true, _rig.Owner.AppUserId);
        await ingredients.AttachAsync(augmentin, amoxicillin, 875, "mg", true, _rig.Owner.AppUserId);
        // All three go on one prescription, two of each, which becomes the single entry in the
        // clinical queue.
        await WriteAndReviewAsync("أموكسيل", "أوجمنتين", "باراسيتامول");
        ClinicalLayerViewModel clinical = _rig.Get<ClinicalLayerViewModel>();
        await clinical.LoadAsync();
        clinical.Selected = Assert.Single(clinical.Queue);

        await clinical.CheckAsync();

        // One finding for the shared ingredient, and the item with no ingredient is listed by name
        // as unchecked rather than passed silently.
        Assert.Single(clinical.Findings);
        Assert.Equal(["باراسيتامول"], clinical.Unchecked);
        Assert.True(clinical.VerdictIsWarning);
        Assert.StartsWith("تكرارٌ في 1 مادّة فعّالة", clinical.VerdictAr);
    }

    [Fact]
    public async Task A_shorthand_is_registered_once_and_its_repeat_refused()
    {
        // The session is switched from the rig's cashier to the owner, so registering runs under
        // the owner's account.
        _rig.Get<AlsaNor.Desktop.Session.PosSession>().SignIn(_rig.Owner);
        ShorthandRegisterViewModel register = _rig.Get<ShorthandRegisterViewModel>();
        // The same code and expansion are registered twice: the first call stores it and the
        // second must be refused.
        for (int i = 0; i < 2; i++)
        {
            register.NewCode = "amx";
            register.NewExpansionAr = "أموكسيسيلين ٥٠٠ ملغ";
            await register.RegisterAsync();
        }

        // Only one shorthand exists after both calls, and the refusal of the second is left in
        // ErrorMessageAr.
        Assert.Single(register.Shorthands);
        Assert.EndsWith("مسجَّلٌ في هذا الفرع.", register.ErrorMessageAr);
    }

    [Fact]
    public async Task An_insurer_is_registered_once_and_unreadable_terms_or_a_repeat_are_refused()
    {
        _rig.Get<AlsaNor.Desktop.Session.PosSession>().SignIn(_rig.Owner);
        InsuranceRegisterViewModel insurers = _rig.Get<InsuranceRegisterViewModel>();
        insurers.NewNameAr = "شركة الرافدين";
        // Terms that do not parse as a number of days are refused before anything is stored.
        insurers.NewTermsDays = "ثلاثون";
        await insurers.RegisterAsync();
        Assert.Equal("مدّةُ المطالبة تُكتب بالأرقام — عددُ الأيّام.", insurers.ErrorMessageAr);

        // With numeric terms the same name registers and a status is set; the name is then entered
        // again for the repeat.
        insurers.NewTermsDays = "30";
        await insurers.RegisterAsync();
        Assert.StartsWith("سُجِّلت الشركة «شركة الرافدين»", insurers.StatusAr);
        insurers.NewNameAr = "شركة الرافدين";
        await insurers.RegisterAsync();

        // A single insurer remains, and the repeat's refusal is in ErrorMessageAr.
        Assert.Equal("شركة الرافدين", Assert.Single(insurers.Insurers).NameAr);
        Assert.Equal("الشركة «شركة الرافدين» مسجَّلةٌ بالفعل.", insurers.ErrorMessageAr);
    }

    /// <summary>A prescription for two of each named item, written on the screen and reviewed; a line with no text is refused.</summary>
    private async Task<PrescriptionsViewModel> WriteAndReviewAsync(params string[] itemNamesAr)
    {
        // The view model is a singleton, so the caller receives the same instance it then
        // inspects.
        PrescriptionsViewModel prescriptions = _rig.Get<PrescriptionsViewModel>();
        prescriptions.PatientNameAr = "مريم";
        prescriptions.PrescriptionDate = "2030-01-01";
        await prescriptions.NewPrescriptionAsync();
        foreach (string itemNameAr in itemNamesAr)
        {
            prescriptions.ItemSearch = itemNameAr;
            await prescriptions.SearchItemsAsync();
            // Each name must match exactly one stocked item, or Assert.Single fails the setup.
            prescriptions.SelectedItem = Assert.Single(prescriptions.ItemMatches);
            prescriptions.QtyText = "2";
            // The first add has no written text and is refused with an error. The line is only
            // added once WrittenText holds the prescription's wording.
            await prescriptions.AddLineAsync();
            Assert.Equal("اكتب ما هو مكتوب في الوصفة.", prescriptions.ErrorMessageAr);
            prescriptions.WrittenText = itemNameAr + " ×2";
            prescriptions.QtyText = "2";
            await prescriptions.AddLineAsync();
        }

        // Review must leave no error, so a refusal during review fails here rather than later in
        // the calling test.
        await prescriptions.ReviewAsync();
        Assert.Equal(string.Empty, prescriptions.ErrorMessageAr);
        return prescriptions;
    }
}
