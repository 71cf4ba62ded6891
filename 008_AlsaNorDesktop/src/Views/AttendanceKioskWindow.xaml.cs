/*
 * Shows the attendance kiosk over its view model: OpenKiosk starts the view model and shows the
 * window, Escape stops it and hides the window, and closing stops it as well.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Views;

public partial class AttendanceKioskWindow : Window
{
    private readonly AttendanceKioskViewModel _viewModel;

    public AttendanceKioskWindow(AttendanceKioskViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        Closed += (_, _) => _viewModel.Stop();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public void OpenKiosk()
    {
        _viewModel.Start();
        Show();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _viewModel.Stop();
            // Hiding keeps this instance, so OpenKiosk can start and show it again; Stop then runs
            // again when the window finally closes.
            Hide();
        }
    }
}
