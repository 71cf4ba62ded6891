using System.Diagnostics.CodeAnalysis;
using System.Windows;
using AlsaNor.Desktop.Diagnostics;

namespace AlsaNor.Desktop.Views;

/// <summary>
/// One plain window — it opens only after this pharmacy's own window is gone, so
/// nothing here can fall. No Blazor, no dependency injection, nothing that could be
/// why we are standing here.
/// </summary>
[SuppressMessage(
    "Reliability",
    "CA1001:Types that own disposable fields should be disposable",
    Justification = "A window the user dismisses — it lives for one decision, and the process ends right after it closes, with no second window that would need the first to let go.")]
public partial class CrashWindow : Window
{
    /// <summary>
    /// Fills the three boxes straight from the report; the report is required, so a null fails here
    /// before any control is built.
    /// </summary>
    public CrashWindow(CrashReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        InitializeComponent();
        Report = report;

        ReportNumberBox.Text = report.ReportNumber;
        MessageText.Text = report.MessageAr;
        DetailBox.Text = report.Detail;
    }

    public CrashReport Report { get; }

    /// <summary>
    /// Whether the pasteboard actually holds the text — null until the button is pressed.
    /// The number is already on screen, so a refused copy can never cost the user their
    /// only copy; but the tests need this, and it is honest.
    /// </summary>
    public bool? LastCopySucceeded { get; private set; }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The number goes first so a pasted report leads with what identifies it; the detail
            // follows on the next line.
            Clipboard.SetText(Report.ReportNumber + Environment.NewLine + Report.Detail);
            // Set only after SetText returns, so true means the call went through without
            // throwing.
            LastCopySucceeded = true;
            CopyButton.Content = "تم النسخ";
        }
        catch (Exception)
        {
            // The pasteboard can be claimed by another process for a moment. The entry
            // is already written to disk and the number is on the screen — refusing to
            // close this window over the clipboard would strand the user for nothing.
            LastCopySucceeded = false;
            // Leaves the number and detail on screen, so manual selection stays possible after the
            // copy fails.
            CopyButton.Content = "تعذّر النسخ — حدّد النص يدويًا";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
