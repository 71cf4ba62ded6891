using Microsoft.Win32;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// The export destination over <see cref="SaveFileDialog"/> — the interaction seam that keeps the
/// export view model testable. Every management report has this one export shape: an <c>.xlsx</c>
/// workbook.
/// </summary>
public sealed class SaveFileDialogDestination : IExportDestination
{
    /// <summary>
    /// Returns the chosen path, or null on cancel; the caller writes nothing in that case.
    /// </summary>
    public string? AskWhereToSave(string suggestedFileName)
    {
        // A blank suggestion throws, so the dialog always opens with a name to edit.
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);
        var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            DefaultExt = ".xlsx",
            Filter = "مصنّف Excel (*.xlsx)|*.xlsx",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // A cancelled or closed dialog yields null rather than an empty path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
