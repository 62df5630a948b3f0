/*
 * Builds the tariff screen's buttons and lists in code from the model. Render settles on a device
 * count that the current plans offer, rebuilds the device chips and the day-package list, then
 * calls RenderStripe to rebuild the interval chips and one card per card-billing tier. Chip clicks
 * change the devices or yearly field and re-run the matching render. Changes to the plans or the
 * account queue Render on the UI thread, and purchase clicks go to the model's SubscribeStripe or
 * Buy.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace QuareVik.Views;

/// <summary>
/// Экран тарифа. Подписка картой через Stripe по ступеням устройств, помесячно или на год.
/// Ниже разовая оплата в рублях/крипте на дни по выбранному числу устройств.
/// </summary>
public partial class TariffsView : UserControl
{
    private AppModel Model => (AppModel)DataContext!;
    /// <summary>
    /// Selected device count, kept across re-renders until the plans no longer offer it.
    /// </summary>
    private int devices = 1;
    /// <summary>
    /// Selected card-billing interval: false means monthly.
    /// </summary>
    private bool yearly;

    public TariffsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Post queues Render on the UI thread, so the rebuild runs there whatever thread
            // raised the change.
            Model.Plans.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(Render);
            Model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppModel.Me)) Dispatcher.UIThread.Post(Render); };
            Render();
        };
    }

    private void Render()
    {
        var m = Model;
        // Distinct device counts across all plans, ascending, giving one chip each.
        var devs = m.Plans.Select(p => p.devices).Distinct().OrderBy(x => x).ToList();
        if (devs.Count > 0 && !devs.Contains(devices))
            devices = devs.Contains(m.Me?.devices_limit ?? 1) ? m.Me?.devices_limit ?? 1 : devs[0];
        DeviceChips.Children.Clear();
        foreach (var d in devs)
        {
            var b = new Button { Content = d.ToString() };
            b.Classes.Add("sm");
            b.Classes.Add(d == devices ? "primary" : "secondary");
            b.Tag = d;
            // Re-runs the full Render, because the package list is filtered by devices.
            b.Click += (_, _) => { devices = d; Render(); };
            DeviceChips.Children.Add(b);
        }
        // Only packages for the selected device count, shortest first.
        PlanList.ItemsSource = m.Plans.Where(p => p.devices == devices).OrderBy(p => p.days).ToList();
        RenderStripe();
    }

    /// <summary>Подписка картой: выбор интервала, ступени по количеству устройств,
    /// оплата в долларах через Stripe.</summary>
    private void RenderStripe()
    {
        var m = Model;
        IntervalChips.Children.Clear();
        foreach (var (label, isYear) in new[] { ("Помесячно", false), ("На год · дешевле", true) })
        {
            var b = new Button { Content = label };
            b.Classes.Add("sm");
            b.Classes.Add(isYear == yearly ? "primary" : "secondary");
            // Only the card section is rebuilt, because the packages do not depend on the
            // interval.
            b.Click += (_, _) => { yearly = isYear; RenderStripe(); };
            IntervalChips.Children.Add(b);
        }
        TierList.Children.Clear();
        var tiers = m.StripeTiers.OrderBy(x => x.devices).ToList();
        for (var i = 0; i < tiers.Count; i++)
        {
            var t = tiers[i];
            var price = yearly ? t.yearly : t.monthly;
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = $"{t.devices} {Plural(t.devices, "устройство", "устройства", "устройств")}", Classes = { "strong" } });
            // A yearly price of 60 shows "$60.00 в год · $5.00 в месяц".
            info.Children.Add(new TextBlock { Text = yearly ? $"${price:0.00} в год · ${price / 12:0.00} в месяц" : $"${price:0.00} в месяц", Classes = { "muted" } });
            if (m.StripeTrial > 0)
                info.Children.Add(new TextBlock { Text = $"{m.StripeTrial} дня бесплатно, списание только после них", Classes = { "muted" } });
            var buy = new Button { Content = m.StripeTrial > 0 ? "Попробовать бесплатно" : "Подписаться" };
            buy.Classes.Add("primary"); buy.Classes.Add("sm");
            buy.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            // The interval is read from the field when the button is clicked.
            buy.Click += async (_, _) => await Model.SubscribeStripe(t.devices, yearly ? "year" : "month");
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(info);
            Grid.SetColumn(buy, 1);
            row.Children.Add(buy);
            TierList.Children.Add(new Border { Classes = { "card" }, Child = row });
        }
    }

    private static string Plural(int n, string one, string few, string many)
    {
        // 21 gives one, 3 gives few, and 11 and 13 give many.
        var m10 = n % 10; var m100 = n % 100;
        if (m10 == 1 && m100 != 11) return one;
        if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return few;
        return many;
    }

    private async void Buy_Click(object? sender, RoutedEventArgs e)
    {
        // Template buttons carry their Plan as DataContext and "sbp" or "crypto" as Tag.
        if (sender is Button { DataContext: Plan p, Tag: string method })
            await Model.Buy(p, method);
    }
}
