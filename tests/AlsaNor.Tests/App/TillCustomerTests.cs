/*
 * Records an allergy on a customer's file through the customer file view model, then picks that
 * customer at the till through the dialog double's search. It checks that the sale view model
 * carries the customer and a warning built from the saved allergy.
 */
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Tests.App;

/// <summary>The customer file and the till's customer picker over one customer on a real database.</summary>
public sealed class TillCustomerTests : IAsyncLifetime
{
    private TillRig _rig = null!;

    public async Task InitializeAsync() => _rig = await TillRig.StartAsync();

    public async Task DisposeAsync() => await _rig.DisposeAsync();

    [Fact]
    public async Task An_allergy_recorded_on_the_customer_file_warns_the_till_when_the_customer_is_picked()
    {
        Guid customer = await _rig.Get<CustomerStore>().CreateAsync("علي حسن", "0771", true, null);
        CustomerFileViewModel file = _rig.Get<CustomerFileViewModel>();
        // Loading the customer by id fills the name and the category label checked below.
        await file.LoadAsync(customer);
        Assert.Equal(("علي حسن", "زبون مفرد"), (file.NameAr, file.CategoryAr));

        file.AllergiesDraftAr = "بنسلين";
        await file.SaveAllergiesAsync();
        Assert.StartsWith("حُفِظت الحساسيّة", file.StatusMessageAr);

        PosSaleViewModel sale = _rig.Get<PosSaleViewModel>();
        _rig.Dialogs.CustomerSearch = "علي";
        // The dialog double searches for the text set just before and chooses the first hit.
        await sale.ChooseCustomerAsync();

        Assert.Equal(customer, sale.CustomerId);
        // The warning is built from the allergy text saved on the file, so it appears only after
        // the save above.
        Assert.Equal("حساسيّة هذا الزبون: بنسلين", sale.AllergyWarningAr);
    }
}
