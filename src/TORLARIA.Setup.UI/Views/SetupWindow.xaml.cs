/*
 * Hosts the setup wizard bound to its view model. The window is shown, hidden and closed on the
 * view model's events, and the operation starts on load when AutoStart is set. Closing the window
 * by hand while the view model is busy asks before cancelling.
 */
using System.ComponentModel;
using System.Windows;
using TORLARIA.Setup.UI.ViewModels;

namespace TORLARIA.Setup.UI.Views;

/// <summary>The setup wizard window; everything it shows comes from its <see cref="SetupViewModel"/>.</summary>
public partial class SetupWindow : Window
{
    private readonly SetupViewModel viewModel;
    /// <summary>
    /// Set only by the view model's close request, so that close skips the busy check in OnClosing.
    /// </summary>
    private bool closeRequested;

    public SetupWindow(SetupViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) =>
        {
            closeRequested = true;
            Close();
        };
        viewModel.VisibilityRequested += visible =>
        {
            if (visible)
            {
                Show();
            }
            else
            {
                Hide();
            }
        };
        Loaded += async (_, _) =>
        {
            if (viewModel.AutoStart)
            {
                await viewModel.BeginOperationAsync();
            }
        };
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (closeRequested || !viewModel.IsBusy)
        {
            return;
        }

        // The close is cancelled whatever the answer; Yes only executes the cancel command.
        e.Cancel = true;
        var answer = MessageBox.Show(this,
            "Setup is still working. Cancel the operation? Changes made so far are rolled back.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer == MessageBoxResult.Yes)
        {
            viewModel.CancelCommand.Execute(null);
        }
    }
}
