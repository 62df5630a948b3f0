/*
 * Code-behind for the VPN home screen: it fills the status card, subscription card and
 * device-limit text by hand from AppModel instead of through bindings. Each AppModel property
 * change posts a full Render to the UI thread. Render picks the card gradient and texts, then
 * calls RenderStatusSub and MarkServers. A one-second timer calls only RenderStatusSub, so the
 * connection timer advances without a full redraw. MarkServers highlights the selected server in
 * whichever list items currently exist, and the click handlers pass user actions on to AppModel.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Styling;

namespace QuareVik.Views;

public partial class HomeView : UserControl
{
    private AppModel Model => (AppModel)DataContext!;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };

    public HomeView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Post moves the work onto the UI thread, since the controls may only be touched there
            // and the event may be raised elsewhere.
            Model.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Render);
            Model.Profiles.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(MarkServers);
            Render();
        };
        // The timer starts before any DataContext is set, which is why RenderStatusSub checks the
        // type of DataContext itself instead of using Model.
        tick.Tick += (_, _) => RenderStatusSub();
        tick.Start();
        StartAnimations();
    }

    /// <summary>Кольца-пульсы и крутилка.</summary>
    private void StartAnimations()
    {
        var wave = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(2400),
            IterationCount = IterationCount.Infinite,
            Easing = new CubicEaseOut(),
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(ScaleTransform.ScaleXProperty, 1.0), new Setter(ScaleTransform.ScaleYProperty, 1.0), new Setter(OpacityProperty, 0.7) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(ScaleTransform.ScaleXProperty, 1.9), new Setter(ScaleTransform.ScaleYProperty, 1.9), new Setter(OpacityProperty, 0.0) } },
            },
        };
        // This reuses the first ring's keyframes with a 1200 ms delay, half of the 2400 ms cycle,
        // so the two rings pulse in turn.
        var wave2 = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(2400),
            IterationCount = IterationCount.Infinite,
            Delay = TimeSpan.FromMilliseconds(1200),
            Easing = new CubicEaseOut(),
            Children = { wave.Children[0], wave.Children[1] },
        };
        // These animations repeat forever, so the returned tasks are discarded. Each one runs on
        // its ellipse even while the XAML binding keeps it hidden.
        _ = wave.RunAsync(Wave1);
        _ = wave2.RunAsync(Wave2);
        var spin = new Animation
        {
            Duration = TimeSpan.FromSeconds(1),
            IterationCount = IterationCount.Infinite,
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(RotateTransform.AngleProperty, 0.0) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(RotateTransform.AngleProperty, 360.0) } },
            },
        };
        _ = spin.RunAsync(Spinner);
    }

    /// <summary>Перерисовать состояние VPN и подписи — целиком, дешевле и понятнее чем биндинги на мелочи.</summary>
    private void Render()
    {
        var m = Model;
        var me = m.Me;

        SubLine.Text = me == null ? "" : me.active ? $"подписка до {m.ExpireText}" : "подписка не активна";

        var days = m.DaysLeft;
        // The order sets priority: on, then connecting, then an inactive subscription, then 1 to 3
        // days left. For example, off and active with DaysLeft 2 gives GradWarn, while DaysLeft 0
        // gives GradOff. When Me is null the inactive case does not match.
        var grad = m.VpnState == "on" ? "GradOn"
            : m.VpnState == "connecting" ? "GradConnecting"
            : me is { active: false } ? "GradExpired"
            : days > 0 && days <= 3 ? "GradWarn"
            : "GradOff";
        // If the resource is missing, the previous background stays.
        if (this.FindResource(grad) is IBrush b) StatusCard.Background = b;

        StatusTitle.Text = m.VpnState == "on" ? "Подключено"
            : m.VpnState == "connecting" ? "Подключаюсь…"
            : me is { active: false } ? "Подписка закончилась" : "Отключено";
        RenderStatusSub();

        // When Me is null this shows 0 of 1.
        LimitText.Text = $"Занято {me?.devices_used ?? 0} из {me?.devices_limit ?? 1}. Отвяжите лишнее устройство во вкладке «Устройства» или возьмите тариф побольше.";

        if (me is { active: true })
        {
            // An active subscription with DaysLeft of 0 or less shows the less-than-a-day text.
            SubTitle.Text = days > 0 ? Words.Days(days) + " осталось" : "Меньше дня";
            SubText.Text = $"До {m.ExpireText} · устройств {me.devices_used} из {me.devices_limit}";
        }
        else
        {
            SubTitle.Text = "Подписка не активна";
            SubText.Text = "тариф от 220 ₽ за месяц";
        }
        MarkServers();
    }

    /// <summary>Строка под кнопкой тикает раз в секунду (сколько в норе) — отдельно, без полного перерендера.</summary>
    private void RenderStatusSub()
    {
        if (DataContext is not AppModel m) return;
        // With ConnectedSince null the elapsed time is Now minus Now, so it shows 00:00:00.
        // Connected at 10:00:00 and read at 10:01:05, it shows 00:01:05.
        StatusSub.Text = m.VpnState switch
        {
            "on" => $"{m.ConnectedName} · {DateTime.Now - (m.ConnectedSince ?? DateTime.Now):hh\\:mm\\:ss}",
            "connecting" => "ищу самый быстрый тоннель",
            _ when m.Me is { active: false } => "продлите — и снова в путь",
            _ => m.DaysLeft is > 0 and <= 3 ? "подписка заканчивается: " + Words.Days(m.DaysLeft) : "нажмите кнопку — и в нору",
        };
    }

    private void MarkServers()
    {
        // Only items whose containers have been created are visited, which is why this also runs
        // on Profiles changes and after load.
        foreach (var item in Servers.GetRealizedContainers())
        {
            if (item is not ContentPresenter cp || cp.Child is not Button btn) continue;
            if (btn.DataContext is not ServerProfile sp) continue;
            // A null Selected gives false, so no item is marked.
            var sel = sp.Equals(Model.Selected);
            btn.Classes.Set("active", sel);
            if (btn.Content is Grid g)
            {
                var check = g.Children.OfType<Border>().FirstOrDefault(); // скрытая галка — единственный Border в шаблоне
                if (check != null) check.IsVisible = sel;
            }
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Background priority lets layout create the item containers before they are marked.
        Dispatcher.UIThread.Post(MarkServers, DispatcherPriority.Background);
    }

    /// <summary>
    /// A null Me does not match the pattern, so Toggle still runs.
    /// </summary>
    private async void Power_Click(object? sender, RoutedEventArgs e)
    {
        // Без активной подписки кнопка питания ведёт на вкладку тарифов.
        if (Model.Me is { active: false }) { Model.Tab = 1; return; }
        await Model.Toggle();
    }

    private void Server_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is ServerProfile p) Model.Select(p);
    }

    private void Tariffs_Click(object? sender, RoutedEventArgs e) => Model.Tab = 1;

    private async void Trial_Click(object? sender, RoutedEventArgs e) => await Model.TakeTrial();
}
