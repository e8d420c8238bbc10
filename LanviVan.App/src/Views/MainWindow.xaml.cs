using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LanviVan.App.Services;
using LanviVan.App.ViewModels;

namespace LanviVan.App.Views;

/// <summary>
/// The one window: the sections on the left, the page in <c>PageHost</c>, and the questions and
/// notices over both.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _main;
    private bool _mayClose;

    public MainWindow(MainViewModel main)
    {
        InitializeComponent();
        _main = main;
        DataContext = main;

        // Pages that sample the machine stop while nobody can see them.
        StateChanged += (_, _) => main.IsWindowMinimized = WindowState == WindowState.Minimized;
        Activated += (_, _) => main.OnWindowActivated();
        Closing += OnClosing;
        // The window's keys (Alt+Left, Browser Back, F5) reach the page only while no question is open.
        PreviewKeyDown += (_, e) =>
        {
            if (main.Dialogs.HasDialog && (e.Key is Key.F5 or Key.BrowserBack || e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt))
                e.Handled = true;
        };

        // Ctrl+F goes to the search box, wherever focus is.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, _) =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }));
    }

    private void OnToastMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ToastViewModel toast }) toast.IsHovered = true;
    }

    private void OnToastMouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ToastViewModel toast }) toast.IsHovered = false;
    }

    /// <summary>
    /// The first close is held while the shell finishes up (a portable copy says what it leaves
    /// behind); then the window closes for real, which ends the program.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_mayClose) return;
        e.Cancel = true;
        try
        {
            await _main.FinishAsync();
        }
        finally
        {
            _mayClose = true;
            // Queued, as FinishAsync may finish inside this Closing event, where WPF refuses a Close.
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
