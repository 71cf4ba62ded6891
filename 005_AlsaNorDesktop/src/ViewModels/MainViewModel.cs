using CommunityToolkit.Mvvm.ComponentModel;
using AlsaNor.Desktop.Composition;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The root view-model of the main window: its title, its status line and the shell navigator.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The page and dialog navigator the window binds to.</summary>
    [ObservableProperty]
    private ShellNavigator? _shell;

    /// <summary>
    /// Window title, shown as is; it is not localised or bound to any setting.
    /// </summary>
    [ObservableProperty]
    private string _title = "CARE — نقطة بيع الصيدلية";

    /// <summary>The one-line status under the title, in Arabic.</summary>
    [ObservableProperty]
    private string _statusMessage = "جاهز للعمل دون اتصال.";
}
