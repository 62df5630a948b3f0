/*
 * Code-behind that ties the window to its AppModel: once a data context is set, tab changes
 * restyle the tab buttons and new messages or errors schedule their own clearing. Signed-in users
 * get status, then payment, refreshed on each activation.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace QuareVik;

public partial class MainWindow : Window
{
    private AppModel Model => (AppModel)DataContext!;
    private IDisposable? hideTimer;

    public MainWindow()
    {
        InitializeComponent();
        // Model casts DataContext directly, so a null or non-AppModel context reaching this
        // handler throws.
        DataContextChanged += (_, _) =>
        {
            Model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppModel.Tab)) MarkTabs();
                if (e.PropertyName is nameof(AppModel.Message) or nameof(AppModel.Error)) AutoHide();
            };
            MarkTabs();
        };
        Activated += async (_, _) =>
        {
            if (DataContext is AppModel m && m.SignedIn) { await m.RefreshStatus(); await m.CheckPayment(); }
        };
    }

    private void TabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string t) Model.Tab = int.Parse(t);
    }

    private void MarkTabs()
    {
        foreach (var b in Tabs.Children.OfType<Button>())
        {
            // With Tab 2, only the button tagged "2" keeps the "active" class.
            var active = b.Tag is string t && int.Parse(t) == Model.Tab;
            b.Classes.Set("active", active);
        }
    }

    private void AutoHide()
    {
        if (Model.Message is null && Model.Error is null) return;
        // The four-second timer clears both Message and Error together; a newer one replaces it.
        hideTimer?.Dispose();
        hideTimer = DispatcherTimer.RunOnce(() => { Model.Message = null; Model.Error = null; }, TimeSpan.FromSeconds(4));
    }
}
