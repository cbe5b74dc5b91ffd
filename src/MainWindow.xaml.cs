using System.ComponentModel;
using System.Windows;
using CalreRix.KF.Launcher.ViewModels;

namespace CalreRix.KF.Launcher;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private bool _shutdownPrepared;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_shutdownPrepared)
        {
            return;
        }

        // The first close waits for the P2P service to stop, then closes the window for real.
        e.Cancel = true;
        _shutdownPrepared = true;
        await _viewModel.PrepareForShutdownAsync();
        _ = Dispatcher.BeginInvoke(Close);
    }
}
