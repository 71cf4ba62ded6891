/*
 * Checks the two imports on a real database. A price list read from CSV and from a generated
 * workbook yields the same plan, and confirming it updates one price and creates one item. The
 * drug catalogue is loaded from two sheets and searched, one entry is pulled into the items, and a
 * second pull of it is refused. RunAsync gives each test a provisioned host and deletes its data
 * root afterwards, and Xlsx builds the workbook in memory.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Import;
using AlsaNor.Data.Catalogue;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Import;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;

namespace AlsaNor.Tests.Data;

/// <summary>Price lists and the drug catalogue brought into the items on a real database.</summary>
public sealed class ImportJobsTests
{
    private static readonly FirstRunDetails Pharmacy = new("صيدلية الشفاء", "07700000000", "بغداد", "1234");

    private static async Task RunAsync(Func<MainDatabaseHost, Guid, Task> body)
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            // Provisioning creates the owner whose id the body uses for every write.
            var owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            await body(host, owner.AppUserId);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    /// <summary>A one-sheet workbook of inline strings, the shape a spreadsheet program saves.</summary>
    private static MemoryStream Xlsx(params string[][] rows)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which is when the zip's
        // directory is written.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Length; r++)
            {
                sheet.Append("<row>");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // Column letters come from 'A' + c, so this helper names columns A to Z only.
                    // Inline strings mean no shared-strings part is needed.
                    sheet.Append($"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{rows[r][c]}</t></is></c>");
                }

                sheet.Append("</row>");
            }

            using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
            writer.Write(sheet.Append("</sheetData></worksheet>"));
        }

        // Rewinds so the reader starts at the zip's first byte.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public Task A_price_list_in_csv_or_xlsx_is_previewed_and_confirmed_into_item_prices() => RunAsync(async (host, owner) =>
    {
        // The existing item is priced at 5,000,000 milli, so the 5500 on the sheet is a change.
        Guid itemId = await host.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), owner);
        ImportSheet csv = DelimitedSheetReader.Read("الاسم,السعر\nأموكسيسيلين,5500\nفيتامين سي,1000\n");
        ImportSheet xlsx = XlsxSheetReader.Read(Xlsx(["الاسم", "السعر"], ["أموكسيسيلين", "5500"], ["فيتامين سي", "1000"]));

        var preview = host.Get<PriceListPreviewReader>();
        ImportPlan plan = await preview.PreviewAsync(xlsx, "مورد");
        // Both readers give the same lines for the same rows.
        Assert.Equal(plan.Lines, (await preview.PreviewAsync(csv, "مورد")).Lines);
        Assert.Equal((ImportLineVerdict.PriceChange, itemId, 5_500_000L), (plan.Lines[0].Verdict, plan.Lines[0].ItemId!.Value, plan.Lines[0].NewPriceMilli));
        Assert.Equal(ImportLineVerdict.New, plan.Lines[1].Verdict);

        var outcome = await host.Get<PriceListImportService>().ConfirmAsync(plan, "list.xlsx", owner);
        // One price update for the existing item, and one new item for the unmatched name.
        Assert.Equal((1, 1), (outcome.PricesUpdated, outcome.ItemsCreated));
        Assert.Equal(5_500_000, (await host.Get<ItemStore>().ReadAsync(itemId))!.PackSalePriceMilli);
        var created = Assert.Single(await host.Get<ItemStore>().SearchAsync("فيتامين سي", 5));
        Assert.Equal(1_000_000, created.PackSalePriceMilli);
    });

    [Fact]
    public Task The_drug_catalogue_is_loaded_searched_and_pulled_into_the_items_once() => RunAsync(async (host, owner) =>
    {
        ImportSheet sheet = DelimitedSheetReader.Read(
            "catalogue_code,trade_name_ar,trade_name_en,scientific_name_en,company_ar,dosage_form_ar\n" +
            "IQ-001,بنادول,Panadol,Paracetamol,جلاكسو سميث كلاين,أقراص\n" +
            "IQ-002,بروفين,Brufen,Ibuprofen,أبوت,أقراص\n");
        // The coded sheet supplies IQ-001, which is searched for later.
        await host.Get<DrugCatalogueImportService>().LoadAsync(sheet, CatalogueColumnMap.For(sheet.Header), "وزارة الصحة", owner);
        // A list with no code column keeps its drugs apart instead of loading them all onto one row.
        ImportSheet uncoded = DelimitedSheetReader.Read("trade_name_ar,strength\nأموكسيل,250\nأموكسيل,500\nفنتولين,\n");
        CatalogueLoadOutcome loaded = await host.Get<DrugCatalogueImportService>().LoadAsync(
            uncoded, CatalogueColumnMap.For(uncoded.Header), "قائمة بلا رموز", owner);
        // The three rows go in as three entries, with nothing replaced. The two same-name rows are
        // kept apart by strength.
        Assert.Equal((3, 0), (loaded.Inserted, loaded.Replaced));

        var catalogue = host.Get<DrugCatalogueStore>();
        CatalogueEntry entry = Assert.Single(await catalogue.SearchAsync("بنادول"));
        // The pull sets the base unit, 24 per pack, two prices and a barcode, and returns the new
        // item's id.
        Guid itemId = await catalogue.PullAsync(entry.Id, new CataloguePull("tablet", 24, null, 3_000_000, 125_000, "5000158062467"), owner);

        ItemCard card = (await host.Get<ItemStore>().FindByBarcodeAsync("5000158062467"))!;
        Assert.Equal((itemId, "بنادول", 24), (card.ItemId, card.NameAr, card.UnitsPerPack));
        // The catalogue code became a search term of the item.
        Assert.Equal(itemId, Assert.Single((await host.Get<ItemSearchService>().SearchAsync("IQ-001", 5)).Items).Card.ItemId);
        // An entry already pulled is refused, here with empty pull details.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalogue.PullAsync(entry.Id, new CataloguePull(), owner));
    });
}
