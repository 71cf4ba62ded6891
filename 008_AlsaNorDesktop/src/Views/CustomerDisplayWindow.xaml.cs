using System.Diagnostics.CodeAnalysis;
using System.Windows;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Views;

/// <summary>
/// The window that belongs to the screen no pharmacist is touching — full screen on that
/// display, nothing to click, and nothing that needs a keyboard. <see cref="ShowOnSecondaryScreen"/>
/// is the whole of the pairing; the rows it draws arrive through the view model.
/// </summary>
public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow(CustomerDisplayViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;

        // Once, when the window becomes real. Awaited rather than left fire-and-forget,
        // so a load that fails has a caller that can hear the failure instead of a task
        // that was never looked at.
        Loaded += async (_, _) =>
            await viewModel.LoadBrandingAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Covers the secondary screen with THIS display and nothing else — the cover the
    /// privacy of what is being bought depends on. <see cref="SecondaryScreenPlacement"/>
    /// decides which rectangle it is.
    ///
    /// Returns false — with the window deliberately NOT on any screen — when no placement
    /// is found: a window placed on a guess could be the customer's details on the
    /// pharmacist's screen.
    /// </summary>
    public bool ShowOnSecondaryScreen()
    {
        // Hands over the whole virtual desktop and the primary screen's size. The primary
        // rectangle is anchored at 0,0, matching how WPF reports the primary screen's origin.
        var place = SecondaryScreenPlacement.For(
            new ScreenRect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight),
            new ScreenRect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
        // No placement means no Show call: the window stays off every screen, and the caller
        // learns so from the false result.
        if (place is not { } bounds)
        {
            return false;
        }

        // Placed by hand rather than by a startup location: the bounds come from the
        // placement above, not from where Windows would put a new window.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // All four bounds are set before Show, so the window's first frame is already on the
        // chosen screen.
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;

        Show();
        return true;
    }
}
