using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>The registers of the back office (ingredients, search synonyms, suppliers) through their view models.</summary>
public sealed class BackOfficeRegistersTests
{
    [Fact]
    public async Task An_ingredient_is_registered_once_and_attached_to_an_item_with_its_strength()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IIngredientRegisterGateway, IngredientRegisterGateway>();
            services.AddSingleton<IngredientRegisterViewModel>();
        });
        await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var vm = rig.Get<IngredientRegisterViewModel>();

        (vm.NewNameEn, vm.NewNameAr) = ("Amoxicillin", "أموكسيسيلين");
        await vm.RegisterIngredientCommand.ExecuteAsync(null);
        Assert.Equal("سُجّلت المادّة «Amoxicillin».", vm.StatusAr);
        (vm.NewNameEn, vm.NewNameAr) = ("Amoxicillin", "أموكسيسيلين");
        // A second registration of the same English name must be refused with the "already
        // registered" error, not added as a second ingredient.
        await vm.RegisterIngredientCommand.ExecuteAsync(null);
        Assert.Equal("المادّة «Amoxicillin» مسجَّلةٌ بالفعل.", vm.ErrorMessageAr);

        vm.ItemSearch = "أموكسيسيلين";
        // Assert.Single needs the Arabic name to match exactly one item, and the register to hold
        // exactly one ingredient, the one just registered.
        await vm.SearchItemsCommand.ExecuteAsync(null);
        vm.SelectedItem = Assert.Single(vm.Items);
        vm.SelectedIngredient = Assert.Single(vm.Ingredients);
        vm.StrengthText = "500";
        await vm.AttachCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        var line = Assert.Single(vm.Composition);
        Assert.Equal("Amoxicillin", line.NameEn);
        // Only the leading number is checked, so whatever follows the strength in StrengthAr can
        // change without breaking the test.
        Assert.StartsWith("500", line.StrengthAr);
    }

    [Fact]
    public async Task A_local_name_added_as_a_synonym_finds_the_item_in_search()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<ISearchSynonymsGateway, SearchSynonymsGateway>();
            services.AddSingleton<SearchSynonymsViewModel>();
        });
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var vm = rig.Get<SearchSynonymsViewModel>();
        vm.Query = "أموكسيسيلين";
        await vm.SearchCommand.ExecuteAsync(null);

        vm.NewTerm = "حبوب الالتهاب";
        await vm.AddCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.Contains(vm.Terms, t => t.Term.Term == "حبوب الالتهاب");
        // Asking ItemSearchService directly shows that the synonym reached the search itself, not
        // just the view model's Terms list; exactly one hit is expected, and it must be the item
        // created above.
        Assert.Equal(itemId, Assert.Single((await rig.Get<ItemSearchService>().SearchAsync("حبوب الالتهاب", 5)).Items).Card.ItemId);
    }

    [Fact]
    public async Task A_supplier_is_added_from_the_supplier_card_and_one_without_a_name_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<ISupplierCardGateway, SupplierCardGateway>();
            services.AddSingleton<SupplierCardViewModel>();
        });
        var vm = rig.Get<SupplierCardViewModel>();
        // Saving a supplier asks for approval; this prompt answers at once with the owner and the
        // first-run PIN, so no one has to type them.
        vm.ApprovalPrompt = rig.OwnerApproves;

        // A save with every field still empty must stop at the missing Arabic name.
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("اكتب اسم المورّد بالعربية.", vm.ErrorMessageAr);

        (vm.NameAr, vm.Phone, vm.PaymentTermsText) = ("مذخر دجلة", "07701234567", "30");
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("أُضيف المورّد برقم", vm.SummaryAr);
        Assert.Contains(vm.Suppliers, s => s.NameAr == "مذخر دجلة");
    }

    [Fact]
    public async Task A_shelf_code_met_on_a_delivery_is_adopted_into_the_section_register_once()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<ISectionRegisterGateway, SectionRegisterGateway>();
            services.AddSingleton<SectionRegisterViewModel>();
        });
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var delivery = PurchasingRig.Delivery(supplier.SupplierId, itemId, "INV-3") with { AppUserId = rig.Owner.AppUserId };
        // Only the first delivery line is kept, with its shelf code set to A-01, a code the
        // section register does not yet hold, so it shows up as unregistered.
        await rig.Get<PurchaseReceivingService>().ReceiveAsync(delivery with { Lines = [delivery.Lines[0] with { LocationCode = "A-01" }] });
        var vm = rig.Get<SectionRegisterViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);

        vm.SelectedUnregistered = Assert.Single(vm.Unregistered);
        vm.AdoptUnregisteredCommand.Execute(null);
        vm.NewNameAr = "رفّ المضادّات";
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.Equal("A-01", Assert.Single(vm.Sections).LocationCode);
        // Registering the adopted code takes it off the unregistered list.
        Assert.Empty(vm.Unregistered);

        vm.NewCode = "a-01";
        await vm.RegisterCommand.ExecuteAsync(null);
        // Lower-case "a-01" is refused, and the message names "A-01", so codes are compared after
        // being brought to upper case.
        Assert.Equal("الرمز «A-01» مسجَّلٌ في هذا الفرع.", vm.ErrorMessageAr);

        // A rename and a retirement are shipped to the other workstations, as the register itself was.
        await rig.Get<ISectionRegisterGateway>().RenameAsync(vm.Sections[0].SectionId, "رفّ الأدوية", "Fridge", 20, string.Empty, rig.Owner.AppUserId);
        // Reloading picks up the rename before the section is selected and retired.
        await vm.LoadCommand.ExecuteAsync(null);
        vm.SelectedSection = vm.Sections[0];
        await vm.RetireCommand.ExecuteAsync(null);
        await using var connection = rig.Get<IMainDbConnectionSource>().OpenRead();
        await using var command = connection.CreateCommand();
        // group_concat joins every Section update payload into one string, so the rename's kind
        // and the retirement's is_deleted flag can each be found whichever row holds them.
        command.CommandText = "SELECT group_concat(payload, ' ') FROM outbox_messages WHERE entity_type = 'Section' AND operation = 'Update';";
        var shipped = (string)(await command.ExecuteScalarAsync())!;
        Assert.Contains("\"kind\":\"Fridge\"", shipped);
        Assert.Contains("\"is_deleted\":true", shipped);
    }

    [Fact]
    public async Task A_shelf_with_stock_is_listed_and_its_label_printed()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IShelfRegisterGateway, ShelfRegisterGateway>();
            services.AddSingleton<ShelfRegisterViewModel>();
        });
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var delivery = PurchasingRig.Delivery(supplier.SupplierId, itemId, "INV-5") with { AppUserId = rig.Owner.AppUserId };
        await rig.Get<PurchaseReceivingService>().ReceiveAsync(delivery with { Lines = [delivery.Lines[0] with { LocationCode = "A-01" }] });
        var vm = rig.Get<ShelfRegisterViewModel>();

        await vm.LoadCommand.ExecuteAsync(null);
        // Other shelves may be listed, but exactly one must carry A-01.
        vm.SelectedShelf = Assert.Single(vm.Shelves, s => s.LocationCode == "A-01");
        await vm.PrintShelfLabelCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("طُبع ملصق", vm.StatusAr);
        Assert.True(await rig.PrintedAsync());
    }
}
