using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlsaNor.Desktop.Theme;

/// <summary>
/// Fits a GridView's columns to the width its ListView actually has, instead of letting the declared column
/// widths overflow the viewport and be clipped.
///
/// Strategy:
///   • the declared widths are captured once;
///   • each column's floor is the width its header text needs;
///   • when everything fits, every column is scaled in proportion to fill the available width;
///   • when it doesn't, columns shrink in proportion to how far each sits above its floor;
///   • when even that is not enough, every column falls back to its floor.
///
/// Applied on the ListView through the <c>Enabled</c> attached property; it refits on Loaded and SizeChanged.
/// </summary>
public static class ColumnFit
{
    /// <summary>
    /// Opts a ListView into fitted columns. Set it on the ListView, never on a GridViewColumn or a row.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(ColumnFit),
        new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// A per-ListView cache of declared widths, kept private so XAML cannot set it.
    /// </summary>
    private static readonly DependencyProperty DeclaredProperty = DependencyProperty.RegisterAttached(
        "Declared", typeof(Dictionary<GridViewColumn, double>), typeof(ColumnFit));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListView list)
            return;

        // Always unsubscribing first keeps repeated true assignments from attaching Refit twice;
        // false leaves it detached.
        list.Loaded -= Refit;
        list.SizeChanged -= Refit;
        if (e.NewValue is true)
        {
            list.Loaded += Refit;
            list.SizeChanged += Refit;
        }
    }

    private static void Refit(object sender, RoutedEventArgs e)
    {
        if (sender is not ListView list || list.View is not GridView grid || grid.Columns.Count == 0)
            return;

        double available = Available(list);
        if (available <= 0)
            return; // not laid out yet; Loaded/SizeChanged fires again once it is

        Dictionary<GridViewColumn, double> declared = Declared(list, grid);
        var floors = new Dictionary<GridViewColumn, double>();
        foreach (GridViewColumn column in grid.Columns)
            floors[column] = Floor(list, column);

        double declaredTotal = grid.Columns.Sum(c => declared[c]);
        // slack is the total width the columns can give up before reaching their floors; excess is
        // how much the declared widths overrun the available width.
        double slack = grid.Columns.Sum(c => Math.Max(0, declared[c] - floors[c]));
        double excess = declaredTotal - available;

        foreach (GridViewColumn column in grid.Columns)
        {
            double width = declared[column];
            double floor = floors[column];
            double next;

            if (excess <= 0)
            {
                // Everything already fits: scale the declared widths in proportion to fill the available width.
                next = declaredTotal > 0 ? width * available / declaredTotal : width;
            }
            else if (slack >= excess)
            {
                // Shared shrink, proportional to how much each column has to give - so the row stays balanced.
                double give = Math.Max(0, width - floor);
                // Example: declared 100 (floor 60) and 200 (floor 80) with 220 available. The
                // excess is 80 and the slack is 40 + 120 = 160, so the results are 100 − 80·40/160
                // = 80 and 200 − 80·120/160 = 140.
                next = width - excess * (slack > 0 ? give / slack : 0);
            }
            else
            {
                // Not enough room even after shrinking every column to its floor: floors stand.
                next = floor;
            }
            // The floor is reapplied after rounding to two decimals. Writes under 0.01 are
            // skipped, so repeated refits with the same size leave Width untouched.
            next = Math.Round(Math.Max(next, floor), 2);

            if (double.IsNaN(column.Width) || Math.Abs(column.Width - next) > 0.01)
                column.Width = next;
        }
    }

    /// <summary>
    /// The width the rows actually have: the scroll content presenter's width when it is laid out, otherwise
    /// the ListView's width minus its own padding and border.
    /// </summary>
    private static double Available(ListView list)
    {
        // Takes the first ScrollContentPresenter in depth-first order.
        if (Descendants<ScrollContentPresenter>(list).FirstOrDefault() is { ActualWidth: > 0 } presenter)
            return presenter.ActualWidth;
        return list.ActualWidth - list.Padding.Left - list.Padding.Right - list.BorderThickness.Left - list.BorderThickness.Right;
    }

    /// <summary>
    /// Captured once per ListView, BEFORE the first fit: reading Width after a fit would feed the fitted widths
    /// back in as declared ones on every resize. Recaptured only when the column set changes.
    /// </summary>
    private static Dictionary<GridViewColumn, double> Declared(ListView list, GridView grid)
    {
        if (list.GetValue(DeclaredProperty) is Dictionary<GridViewColumn, double> captured
            && grid.Columns.All(captured.ContainsKey))
            return captured;

        var widths = new Dictionary<GridViewColumn, double>();
        foreach (GridViewColumn column in grid.Columns)
            widths[column] = double.IsNaN(column.Width) ? column.ActualWidth : column.Width;
        list.SetValue(DeclaredProperty, widths);
        return widths;
    }

    /// <summary>
    /// The narrowest width a column can take without clipping its header: the header text's measured width plus
    /// the header's padding and a small margin. Measured with FormattedText, which needs no layout pass. Zero
    /// when the header has no text content.
    /// </summary>
    private static double Floor(ListView list, GridViewColumn column)
    {
        // The header is searched in the visual tree. Before headers are realised none is found and
        // the floor is 0.
        GridViewColumnHeader? header = Descendants<GridViewColumnHeader>(list).FirstOrDefault(h => h.Column == column);
        if (header?.Content is not string text || text.Length == 0)
            return 0;

        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.GetCultureInfo("ar-EG"),
            FlowDirection.RightToLeft,
            new Typeface(header.FontFamily, header.FontStyle, header.FontWeight, header.FontStretch),
            header.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(header).PixelsPerDip);

        return formatted.Width + header.Padding.Left + header.Padding.Right + 4;
    }

    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                yield return match;
            // Lazy and depth-first, so FirstOrDefault callers stop walking at the first match.
            foreach (T nested in Descendants<T>(child))
                yield return nested;
        }
    }
}
