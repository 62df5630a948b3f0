/*
 * Shows how many device slots are used for the bound AppModel and unlinks a device when its row
 * button is clicked. The summary is redrawn on the UI thread each time the model's Me changes,
 * while the device list comes from markup bindings.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace QuareVik.Views;

/// <summary>Список привязанных устройств. Лимит считается по ним же.</summary>
public partial class DevicesView : UserControl
{
    private AppModel Model => (AppModel)DataContext!;

    public DevicesView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            Model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppModel.Me))
                {
                    // Post queues Render on the UI thread, so the change may be raised from
                    // another thread.
                    Dispatcher.UIThread.Post(Render);
                }
            };
            Render();
        };
    }

    private void Render()
    {
        // With Me null the summary is blank; 2 used of 3 reads "Занято 2 из 3".
        Summary.Text = Model.Me is { } me
            ? $"Занято {me.devices_used} из {me.devices_limit}"
            : "";
    }

    private async void Unbind_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked button inherits its row's Device from the item template, and devices without
        // an hwid are skipped.
        if (sender is not Button { DataContext: Device device } || device.hwid is not { } hwid) return;
        await Model.Unbind(hwid);
    }
}
