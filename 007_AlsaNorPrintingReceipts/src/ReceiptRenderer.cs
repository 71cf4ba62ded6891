using SkiaSharp;
using AlsaNor.Core;
using AlsaNor.Printing.Barcodes;
using AlsaNor.Printing.Text;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// Layout for the 80 mm receipt. A <see cref="ReceiptDocument"/> is first turned into the blocks of a <see cref="PrintedDocument"/>, and
/// every document is measured and drawn from those blocks.
/// </summary>
/// <remarks>
/// Every line is shaped whole, so a line of Arabic keeps its connected form.
/// </remarks>
public sealed class ReceiptRenderer : IDisposable
{
    /// <summary>
    /// The width, in dots, the layout is written at. Every measurement below is <c>D / this</c>
    /// times the head's own dot width, so the receipt reads the same on a 576-dot head 80 mm wide
    /// and a 384-dot head 58 mm wide.
    /// </summary>
    private const int BaselineWidthDots = 576;

    private readonly SKTypeface _typeface;

    /// <summary>The Arabic marking a receipt printed again rather than reprinted.</summary>
    public const string ReprintMarkerArabic = "نسخة مكرّرة — إعادة طباعة";

    /// <summary>
    /// Loads the one typeface every receipt is shaped, rasterised and measured with. Loaded once: building the font is work a renderer
    /// should not redo per receipt, and the shaper's output must use the same typeface as the glyphs it is drawn with.
    /// </summary>
    public ReceiptRenderer()
    {
        _typeface = NotoNaskhArabicFont.LoadWithWeight(600f);
    }

    /// <summary>Releases the typeface.</summary>
    public void Dispose() => _typeface.Dispose();

    /// <summary>
    /// The slip face, exposed so a caller laying one out gets the SAME typeface this class shapes and rasterises with.
    /// </summary>
    internal SKTypeface Typeface => _typeface;

    /// <summary>
    /// Every dimension the receipt is drawn with, resolved for one device. Kept apart from <see cref="BuildCommands"/> so they can be
    /// inspected without shaping a font.
    /// </summary>
    internal static Metrics ComputeMetrics(int widthDots)
    {
        // Anything under 64 dots is refused here, so both Render overloads throw before a bitmap
        // is allocated.
        if (widthDots < 64)
        {
            throw new ArgumentOutOfRangeException(
                paramName: nameof(widthDots),
                actualValue: widthDots,
                message: "Head width is unrealistically narrow.");
        }

        // The scale is the head width over 576, so a 384-dot head gives 384 / 576 = 0.667 and a
        // 24-dot body font becomes 16 dots before the legibility floor applies.
        return new Metrics(widthDots / (float)BaselineWidthDots);
    }

    /// <summary>
    /// The receipt as the lines a thermal printer draws, in print order and with nothing blank: the same layout <see cref="Render(ReceiptDocument, int)"/>
    /// puts dots down, read back as text.
    /// </summary>
    public static IReadOnlyList<string> TextLines(ReceiptDocument document)
        => TextLines(ToPrintedDocument(document));

    /// <summary>
    /// The text lines a <see cref="PrintedDocument"/> lays out, in print order and with nothing blank.
    /// </summary>
    /// <remarks>
    /// Empty lines are omitted where they are drawn and here alike.
    /// </remarks>
    public static IReadOnlyList<string> TextLines(PrintedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var lines = new List<string>();
        // Laid out at the baseline width only to get the command list; text content does not
        // depend on the width, so any width would give the same lines.
        foreach (var command in BuildCommands(document, ComputeMetrics(BaselineWidthDots)))
        {
            // Empty text still takes up its line height when drawn, but it is left out of the text
            // view so both agree on what is visibly printed.
            if (command is TextCommand text && !string.IsNullOrEmpty(text.Text))
            {
                lines.Add(text.Text);
            }
        }

        return lines;
    }

    /// <summary>
    /// Draws the receipt as a bitmap the width of the printable area, ready to be thresholded into a raster stream. Lines wider than the
    /// head are clipped, never scaled.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="widthDots"/> is below a plausible head.
    /// </exception>
    public SKBitmap Render(ReceiptDocument document, int widthDots)
        => Render(ToPrintedDocument(document), widthDots);

    /// <summary>
    /// Draws a document's blocks; see the <see cref="ReceiptDocument"/> overload for the shared layout decisions.
    /// </summary>
    /// <param name="document">What the slip is for: its blocks.</param>
    /// <param name="widthDots">The head's printable width, in dots.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="widthDots"/> is below a plausible head.
    /// </exception>
    public SKBitmap Render(PrintedDocument document, int widthDots)
    {
        ArgumentNullException.ThrowIfNull(document);

        var metrics = ComputeMetrics(widthDots);
        var commands = BuildCommands(document, metrics);

        // The height is decided by what the blocks measure before anything is drawn.
        var height = metrics.TopMargin;
        foreach (var command in commands)
        {
            height += command.Height;
        }

        height += metrics.BottomFeed;

        // The height is rounded up, so a fractional total never cuts off the last row of dots; the
        // bitmap is not opaque but is cleared to white straight after.
        var bitmap = new SKBitmap(widthDots, (int)MathF.Ceiling(height), isOpaque: false);
        using var canvas = new SKCanvas(bitmap);
        // Cleared to opaque white so that blank paper reads as light in the thresholder; otherwise
        // untouched pixels stay fully transparent.
        canvas.Clear(SKColors.White);

        using var shaper = new ArabicTextShaper(_typeface);
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var linePaint = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = false,
            StrokeWidth = Math.Max(1, metrics.DividerThickness),
        };

        // One font per size, shared by every line drawn at that size.
        var fontsBySize = new Dictionary<float, SKFont>();
        var y = metrics.TopMargin;
        foreach (var command in commands)
        {
            // Each command returns the next cursor, and it always advances by exactly its own
            // Height, so drawing ends where the measuring pass said it would.
            y = command.Draw(
                canvas: canvas,
                shaper: shaper,
                textPaint: textPaint,
                linePaint: linePaint,
                fontCache: fontsBySize,
                widthDots: widthDots,
                metrics: metrics,
                y: y);
        }

        // The fonts are owned by this call and freed only after every command has drawn, because
        // text blobs built from them are drawn in the loop.
        foreach (var font in fontsBySize.Values)
        {
            font.Dispose();
        }

        return bitmap;
    }

    /// <summary>
    /// The receipt as printable blocks: header, invoice details, items, totals, payment, balance and footer.
    /// </summary>
    public static PrintedDocument ToPrintedDocument(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var blocks = new List<PrintedBlock>
        {
            new PrintedBlock.Text(document.PharmacyNameArabic, PrintedTextRole.Header, PrintedAlign.Center),
            new PrintedBlock.Text(document.PharmacyAddressArabic, PrintedTextRole.Small, PrintedAlign.Center),
            new PrintedBlock.Text(document.PharmacyPhoneArabic, PrintedTextRole.Small, PrintedAlign.Center),
            new PrintedBlock.Spacer(PrintedGap.Section),
            new PrintedBlock.Divider(),
            new PrintedBlock.Text("رقم الفاتورة: " + document.InvoiceNumber, PrintedTextRole.Body, PrintedAlign.Right),
            new PrintedBlock.Text("التاريخ: " + document.DateText, PrintedTextRole.Body, PrintedAlign.Right),
            new PrintedBlock.Divider(),
        };

        // The reprint marker sits after the invoice details and before the items, so it is printed
        // near the top of the slip.
        if (document.IsReprint)
        {
            blocks.Add(new PrintedBlock.Text(ReprintMarkerArabic, PrintedTextRole.Body, PrintedAlign.Center));
        }

        foreach (var item in document.Items)
        {
            blocks.Add(new PrintedBlock.Text(item.DrugNameArabic, PrintedTextRole.Body, PrintedAlign.Right));
            blocks.Add(new PrintedBlock.Text(item.DetailLineArabic, PrintedTextRole.Small, PrintedAlign.Right));
            blocks.Add(new PrintedBlock.Spacer(PrintedGap.Item));
        }

        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(new PrintedBlock.Text("المجموع الفرعي: " + MoneyFormatting.FormatWholeDinars(document.Subtotal) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right));

        // Discount, rounding and change are printed only when they are non-zero in whole dinars,
        // so a sub-dinar amount is dropped along with its line.
        if (MoneyFormatting.WholeDinars(document.Discount) != 0L)
        {
            blocks.Add(new PrintedBlock.Text("الخصم: " + MoneyFormatting.FormatWholeDinars(document.Discount) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right));
        }

        if (MoneyFormatting.WholeDinars(document.RoundingAdjustment) != 0L)
        {
            blocks.Add(new PrintedBlock.Text("تعديل التقريب: " + MoneyFormatting.FormatWholeDinars(document.RoundingAdjustment) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right));
        }

        blocks.Add(new PrintedBlock.Text("الإجمالي: " + MoneyFormatting.FormatWholeDinars(document.Total) + " د.ع", PrintedTextRole.Total, PrintedAlign.Right));
        blocks.Add(new PrintedBlock.Text("المدفوع: " + MoneyFormatting.FormatWholeDinars(document.AmountPaid) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right));

        if (MoneyFormatting.WholeDinars(document.ChangeGiven) != 0L)
        {
            blocks.Add(new PrintedBlock.Text("الباقي: " + MoneyFormatting.FormatWholeDinars(document.ChangeGiven) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right));
        }

        blocks.Add(new PrintedBlock.Text("طريقة الدفع: " + ArabicPaymentMethods.For(document.PaymentMethod), PrintedTextRole.Body, PrintedAlign.Right));

        // The balance is shown only when the document carries one; null means no account line at
        // all, not a zero balance.
        if (document.CustomerBalance is { } balance)
        {
            // A negative balance is credit the pharmacy holds for the customer; a positive one is owed on the account.
            blocks.Add(balance.Milli < 0L
                ? new PrintedBlock.Text("رصيد لك عند الصيدليّة: " + MoneyFormatting.FormatWholeDinars(-balance) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right)
                : new PrintedBlock.Text("الرصيد المستحق على الحساب: " + MoneyFormatting.FormatWholeDinars(balance) + " د.ع", PrintedTextRole.Body, PrintedAlign.Right));
        }

        // The footer thanks line is skipped when it is blank or whitespace, but the brand line is
        // always added, even when empty.
        blocks.Add(new PrintedBlock.Spacer(PrintedGap.Section));
        blocks.Add(new PrintedBlock.Divider());

        if (!string.IsNullOrWhiteSpace(document.FooterThanksArabic))
        {
            blocks.Add(new PrintedBlock.Text(document.FooterThanksArabic, PrintedTextRole.Body, PrintedAlign.Center));
        }

        blocks.Add(new PrintedBlock.Text(document.FooterBrand, PrintedTextRole.Small, PrintedAlign.Center));

        return new PrintedDocument(document.InvoiceNumber, blocks);
    }

    /// <summary>Raw layout coordinates: factored out of <see cref="Render(PrintedDocument, int)"/>.</summary>
    internal readonly struct Metrics
    {
        /// <summary>The floor, in dots, for body and small text, however narrow the head.</summary>
        private const float MinimumLegibleFontSizeDots = 18f;

        public Metrics(float scale)
        {
            Scale = scale;
            TopMargin = 24f * scale;
            BottomFeed = 48f * scale;
            SideMargin = 16f * scale;
            SectionGap = 12f * scale;
            ItemGap = 8f * scale;
            DividerHeight = 20f * scale;
            DividerThickness = 2f * scale;

            // Header and total sizes have no floor and shrink with the head.
            HeaderFontSize = 38f * scale; // pharmacy NAME is the heaviest thing on the slip
            HeaderLineHeight = 52f * scale;
            // Body and small text never drop below 18 dots; at scale 0.667 the body font is
            // max(16, 18) = 18, and its line height is 18 × 1.4167 ≈ 25.5.
            BodyFontSize = MathF.Max(24f * scale, MinimumLegibleFontSizeDots);
            BodyLineHeight = BodyFontSize * 1.4166666f;
            SmallFontSize = MathF.Max(20f * scale, MinimumLegibleFontSizeDots);
            SmallLineHeight = SmallFontSize * 1.4f;
            TotalFontSize = 30f * scale;
            TotalLineHeight = 42f * scale;
        }

        /// <summary>
        /// The factor every dimension below was derived from: this device's head width over <see cref="BaselineWidthDots"/>.
        /// </summary>
        public float Scale { get; }

        /// <summary>Clear space above the first line, so the head starts slightly off the very top of the media.</summary>
        public float TopMargin { get; }

        /// <summary>Blank paper after the last line.</summary>
        public float BottomFeed { get; }
        public float SideMargin { get; }
        public float SectionGap { get; }
        public float ItemGap { get; }
        public float DividerHeight { get; }
        public float DividerThickness { get; }
        public float HeaderFontSize { get; }
        public float HeaderLineHeight { get; }
        public float BodyFontSize { get; }
        public float BodyLineHeight { get; }
        public float SmallFontSize { get; }
        public float SmallLineHeight { get; }
        public float TotalFontSize { get; }
        public float TotalLineHeight { get; }
    }

    private static List<LayoutCommand> BuildCommands(
        PrintedDocument document,
        Metrics m)
    {
        var commands = new List<LayoutCommand>(document.Blocks.Count);
        foreach (var block in document.Blocks)
        {
            // Any block kind not matched here throws, so a new block kind needs its own command
            // before it can be rendered.
            LayoutCommand command = block switch
            {
                PrintedBlock.Text text => new TextCommand(text.Value, FontSizeFor(text.Role, m), LineHeightFor(text.Role, m), ToTextAlign(text.Align)),
                PrintedBlock.Divider => new DividerCommand(m.DividerHeight),
                PrintedBlock.Spacer spacer => new SpacerCommand(spacer.Gap == PrintedGap.Section ? m.SectionGap : m.ItemGap),
                PrintedBlock.Barcode barcode => new BarcodeCommand(barcode.Value, barcode.HeightDots * m.Scale),

                _ => throw new ArgumentOutOfRangeException(
                    paramName: nameof(document),
                    actualValue: block,
                    message: "A block kind this renderer cannot lay out reached it."),
            };

            commands.Add(command);
        }

        return commands;
    }

    /// <summary>
    /// Maps each text role onto this layout's font size.
    /// </summary>
    /// <remarks>
    /// Laid out on its own so the mapping is stated once rather than inside the loop above.
    /// </remarks>
    private static float FontSizeFor(PrintedTextRole role, Metrics m) => role switch
    {
        PrintedTextRole.Header => m.HeaderFontSize,
        PrintedTextRole.Small => m.SmallFontSize,
        PrintedTextRole.Total => m.TotalFontSize,
        _ => m.BodyFontSize,
    };

    /// <summary>
    /// Mirror of <see cref="FontSizeFor"/> for the leading of each size class.
    /// </summary>
    private static float LineHeightFor(PrintedTextRole role, Metrics m) => role switch
    {
        PrintedTextRole.Header => m.HeaderLineHeight,
        PrintedTextRole.Small => m.SmallLineHeight,
        PrintedTextRole.Total => m.TotalLineHeight,
        _ => m.BodyLineHeight,
    };

    private static TextAlign ToTextAlign(PrintedAlign align) => align switch
    {
        PrintedAlign.Center => TextAlign.Center,
        _ => TextAlign.Right,
    };

    /// <summary>
    /// Lays one concrete step out: how tall it is and what it puts down. Kept behind an abstract type so that adding a draw shape
    /// does not mean editing the render loop.
    /// </summary>
    private abstract class LayoutCommand
    {
        /// <summary>
        /// Draws this step with the cursor at <paramref name="y"/> and returns where the next one starts. The <c>fontCache</c>
        /// exists because building a font per text command would rebuild the same small number of fonts the receipt uses dozens
        /// of times over.
        /// </summary>
        public abstract float Draw(
            SKCanvas canvas,
            ArabicTextShaper shaper,
            SKPaint textPaint,
            SKPaint linePaint,
            Dictionary<float, SKFont> fontCache,
            int widthDots,
            Metrics metrics,
            float y);

        protected LayoutCommand(float height) => Height = height;

        /// <summary>How tall this step is, in bitmap rows: fixed before drawing starts, which is what sizes the bitmap.</summary>
        public float Height { get; }

        /// <summary>Returns the cached font for <paramref name="size"/>, building it once on first use.</summary>
        protected static SKFont GetFont(
            Dictionary<float, SKFont> cache,
            SKTypeface typeface,
            float size)
        {
            if (!cache.TryGetValue(size, out var font))
            {
                font = new SKFont(typeface, size);
                cache[size] = font;
            }

            return font;
        }
    }

    /// <summary>Empty vertical space between sections or items.</summary>
    private sealed class SpacerCommand(float height) : LayoutCommand(height)
    {
        public override float Draw(
            SKCanvas canvas,
            ArabicTextShaper shaper,
            SKPaint textPaint,
            SKPaint linePaint,
            Dictionary<float, SKFont> fontCache,
            int widthDots,
            Metrics metrics,
            float y) => y + Height;
    }

    /// <summary>A horizontal dashed rule across the printable width: dashed rather than solid so it reads as a tear line, not an underline.</summary>
    private sealed class DividerCommand(float height) : LayoutCommand(height)
    {
        public override float Draw(
            SKCanvas canvas,
            ArabicTextShaper shaper,
            SKPaint textPaint,
            SKPaint linePaint,
            Dictionary<float, SKFont> fontCache,
            int widthDots,
            Metrics metrics,
            float y)
        {
            var mid = y + (Height / 2f);

            using var dash = SKPathEffect.CreateDash(
                intervals: [6f, 4f],
                phase: 0f);

            // The shared line paint gets the dash only for this draw and is reset afterwards, so
            // the dash never leaks into another command.
            linePaint.PathEffect = dash;
            canvas.DrawLine(
                x0: metrics.SideMargin,
                y0: mid,
                x1: widthDots - metrics.SideMargin,
                y1: mid,
                paint: linePaint);
            linePaint.PathEffect = null;
            return y + Height;
        }
    }

    /// <summary>
    /// A Code 128 barcode centred in the printable width, with its quiet zone on both sides.
    /// </summary>
    private sealed class BarcodeCommand(string value, float heightDots) : LayoutCommand(heightDots)
    {
        /// <summary>The blank modules kept at each end of the symbol.</summary>
        private const int QuietZoneModules = 10;

        public string Value { get; } = value;

        public override float Draw(SKCanvas canvas, ArabicTextShaper shaper, SKPaint textPaint, SKPaint linePaint, Dictionary<float, SKFont> fontCache, int widthDots, Metrics metrics, float y)
        {
            var symbol = Code128.Encode(Value);

            // The module width comes from the symbol and the head width; when nothing fits, the
            // reserved height is still consumed so the page height stays as measured.
            if (Code128Sizing.TryFit(symbol, widthDots) is not { } module)
            {
                // Too long for this head at a scannable module width: the space stays blank.
                return y + Height;
            }

            var barWidth = (symbol.TotalModules + (2 * QuietZoneModules)) * module;
            // The symbol plus both quiet zones is centred, then the cursor skips the left quiet
            // zone so the first bar starts at the symbol edge.
            var left = (widthDots - barWidth) / 2f;
            left += QuietZoneModules * module;

            using var bars = new SKPaint { Color = SKColors.Black, IsAntialias = false, Style = SKPaintStyle.Fill };
            var dark = true;
            // The widths alternate dark and light starting with a dark bar; only dark runs are
            // painted over the white background.
            foreach (var run in symbol.Widths)
            {
                var runWidth = run * module;
                if (dark)
                {
                    // Each bar's position and width are rounded to whole dots so the bars keep
                    // sharp edges with no anti-aliasing.
                    canvas.DrawRect(x: MathF.Round(left),
                        y: MathF.Round(y),
                        w: MathF.Round(runWidth),
                        h: MathF.Round(Height),
                        paint: bars);
                }

                left += runWidth;
                dark = !dark;
            }

            return y + Height;
        }
    }

    /// <summary>One shaped line of text, aligned within the side margins.</summary>
    private sealed class TextCommand(string text, float fontSize, float lineHeight, TextAlign align) : LayoutCommand(lineHeight)
    {
        public string Text { get; } = text;

        public override float Draw(SKCanvas canvas, ArabicTextShaper shaper, SKPaint textPaint, SKPaint linePaint, Dictionary<float, SKFont> fontCache, int widthDots, Metrics metrics, float y)
        {
            if (string.IsNullOrEmpty(Text))
            {
                return y + Height;
            }

            var font = GetFont(fontCache, shaper.Typeface, fontSize);
            var shaped = shaper.ShapeLine(Text, font, true);
            if (shaped.IsEmpty)
            {
                return y + Height;
            }

            var x = align switch
            {
                TextAlign.Center => (widthDots - shaped.Width) / 2f,
                TextAlign.Right => widthDots - metrics.SideMargin - shaped.Width,
                _ => metrics.SideMargin,
            };

            // A line wider than the head keeps its start at the margin and is clipped at the far edge.
            x = MathF.Max(x, metrics.SideMargin);
            // The baseline is set at 72% of the line height, leaving room below for descenders.
            var baseline = y + (Height * 0.72f);

            var builder = new SKTextBlobBuilder();
            var points = new SKPoint[shaped.Positions.Length];
            for (var index = 0; index < shaped.Positions.Length; index++)
            {
                points[index] = new SKPoint(shaped.Positions[index].X + x, shaped.Positions[index].Y + baseline);
            }

            builder.AddPositionedRun(shaped.GlyphIds, font, points);
            using var blob = builder.Build();
            // Building the text blob can return null, and in that case nothing is drawn.
            if (blob is not null)
            {
                canvas.DrawText(blob, 0f, 0f, textPaint);
            }

            return y + Height;
        }
    }

    /// <summary>Which way a text line hangs off its anchor: pharmacy slips centre the header block and right-align everything else.</summary>
    private enum TextAlign
    {
        Center,

        /// <summary>The Arabic reading direction: every body line on the slip uses this.</summary>
        Right,
    }
}
