/*
 * Builds one fixed demo receipt. Four pack models are each priced through LinePricer, and their
 * gross amounts go two ways: summed into the printed subtotal, and passed line by line to
 * SaleTotalsCalculator with a discount and a single cash payment. The calculator's total and
 * rounding adjustment then fill the receipt's total, amount paid and rounding fields. The result
 * is an ordinary ReceiptDocument, so ReceiptRenderer lays it out exactly as it would a live sale.
 */
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// A sample pharmacy receipt for previews: four items priced through the same pricing code a live sale uses.
/// </summary>
/// <example>
/// <code>
/// var receipt = SampleReceipts.PharmacyDemo();
/// using var renderer = new ReceiptRenderer();
/// using var bitmap = renderer.Render(receipt, widthDots: 576);
/// </code>
/// </example>
public static class SampleReceipts
{
    /// <summary>
    /// A receipt with tablets, an effervescent vitamin C box, ampoules and a gel tube, priced through the same
    /// <see cref="LinePricer"/> a live sale uses, with a sale discount and rounding applied by <see cref="SaleTotalsCalculator"/>.
    /// </summary>
    public static ReceiptDocument PharmacyDemo()
    {
        // Panadol: 20 tablets to a pack in strips of 10, priced from
        // a pack of 5500 and a unit of 300.
        var panadol = PackModel.Create(baseUnitCode: "tablet", unitsPerPack: 20, unitsPerSubpack: 10);
        // Prices are built in major units with Money.FromMajor; the same amounts reach the totals
        // calculator later as their Milli values.
        var panadolUnitPrice = Money.FromMajor(300);
        var panadolPackPrice = Money.FromMajor(5500);
        // QtyBase counts base units, so 10 tablets is half of a 20-tablet pack even though the
        // sale mode is Pack.
        var panadol10 = 10L;
        var panadolPrice = LinePricer.Price(new PriceInput(
            QtyBase: panadol10, Pack: panadol, PackPrice: panadolPackPrice, UnitPrice: panadolUnitPrice,
            SaleMode: SaleMode.Pack));

        // A null unitsPerSubpack gives this pack no strip level, which is why its line item below
        // passes null for the sub-pack label.
        var vitaminC = PackModel.Create(baseUnitCode: "tablet", unitsPerPack: 20, unitsPerSubpack: null);
        var vitaminCUnitPrice = Money.FromMajor(800);
        var vitaminCPackPrice = Money.FromMajor(15000);
        var vitaminC20 = 20L;
        var vitaminCPrice = LinePricer.Price(new PriceInput(
            QtyBase: vitaminC20, Pack: vitaminC, PackPrice: vitaminCPackPrice, UnitPrice: vitaminCUnitPrice,
            SaleMode: SaleMode.Pack));

        var ampoules = PackModel.Create(baseUnitCode: "ampoule", unitsPerPack: 10, unitsPerSubpack: null);
        var ampoulesUnitPrice = Money.FromMajor(1500);
        var ampoulesPackPrice = Money.FromMajor(12000);
        // Three ampoules out of a 10-ampoule pack.
        var ampoules3 = 3L;
        var ampoules3Price = LinePricer.Price(new PriceInput(
            QtyBase: ampoules3, Pack: ampoules, PackPrice: ampoulesPackPrice, UnitPrice: ampoulesUnitPrice,
            SaleMode: SaleMode.Pack));

        // The tube is its own pack: one unit per pack, and the same 7000 for both the unit price
        // and the pack price.
        var gel = PackModel.Create(baseUnitCode: "tube", unitsPerPack: 1, unitsPerSubpack: null);
        var gelUnitPrice = Money.FromMajor(7000);
        var gelPackPrice = Money.FromMajor(7000);
        var gel2 = 2L;
        var gel2Price = LinePricer.Price(new PriceInput(
            QtyBase: gel2, Pack: gel, PackPrice: gelPackPrice, UnitPrice: gelUnitPrice,
            SaleMode: SaleMode.Pack));

        // Each line takes the drug name, then the labels for base unit, sub-pack (null where the
        // pack has none) and pack. These are followed by the pack model, quantity, both prices and
        // the LinePrice already computed above.
        var lines = new List<ReceiptLineItem>
        {
            ReceiptLineItem.ForSale(
                "أقراص بانادول إكسترا 500 مغ",
                "قرص", "شريط", "علبة",
                panadol, panadol10, panadolUnitPrice, panadolPackPrice, panadolPrice,
                SaleMode.Pack, 0),

            ReceiptLineItem.ForSale(
                "فيتامين سي فوار (علبة 20 قرص)",
                "قرص", null, "علبة",
                vitaminC, vitaminC20, vitaminCUnitPrice, vitaminCPackPrice, vitaminCPrice,
                SaleMode.Pack, 0),

            ReceiptLineItem.ForSale(
                "أمبولات فيتامين ب المركب",
                "أمبولة", null, "علبة",
                ampoules, ampoules3, ampoulesUnitPrice, ampoulesPackPrice, ampoules3Price,
                SaleMode.Pack, 0),

            ReceiptLineItem.ForSale(
                "جل ديكلوفيناك موضعي 30غم",
                "أنبوب", null, "أنبوب",
                gel, gel2, gelUnitPrice, gelPackPrice, gel2Price,
                SaleMode.Pack, 0),
        };

        // The subtotal is summed from the same Gross values the calculator receives, so the
        // printed subtotal and the computed total start from identical line amounts.
        var subtotal = panadolPrice.Gross + vitaminCPrice.Gross + ampoules3Price.Gross + gel2Price.Gross;
        var discount = Money.FromMajor(620);
        // Each TotalsLine gets a fresh Guid, so line ids differ on every call even though the
        // printed receipt does not change.
        var sale = SaleTotalsCalculator.Compute(
            [
                new TotalsLine(Guid.NewGuid(), panadolPrice.Gross.Milli, 0),
                new TotalsLine(Guid.NewGuid(), vitaminCPrice.Gross.Milli, 0),
                new TotalsLine(Guid.NewGuid(), ampoules3Price.Gross.Milli, 0),
                new TotalsLine(Guid.NewGuid(), gel2Price.Gross.Milli, 0),
            ],
            discount.Milli,
            [new TotalsPayment("Cash", 1, 1, 0)],
            250000);

        // The total and rounding come from the calculator's result rather than from subtotal minus
        // discount. ReceiptRenderer prints the rounding line only when its whole-dinar value is
        // nonzero.
        var storedBalance = Money.FromMilli(sale.TotalMinor);
        var appliedRounding = Money.FromMilli(sale.RoundingAdjustmentMinor);

        // Amount paid equals the total and change is zero, so the renderer leaves out the change
        // line. The null CustomerBalance leaves out the balance line, and IsReprint false leaves
        // out the reprint marker.
        return new ReceiptDocument(
            PharmacyNameArabic: "صيدلية النموذج",
            PharmacyAddressArabic: "بغداد - شارع النموذج",
            PharmacyPhoneArabic: "الهاتف: 07901234567",
            InvoiceNumber: "10245",
            DateText: "27/07/2026",
            Items: lines,
            Subtotal: subtotal,
            Discount: discount,
            RoundingAdjustment: appliedRounding,
            Total: storedBalance,
            AmountPaid: storedBalance,
            ChangeGiven: Money.Zero,
            PaymentMethod: "Cash",
            CustomerBalance: null,
            FooterThanksArabic: "شكرًا لزيارتكم، نتمنى لكم دوام الصحة",
            FooterBrand: "AlsaNor POS",
            IsReprint: false);
    }
}
