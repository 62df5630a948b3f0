/*
 * Code-behind for a page that fills its referral texts and update status by hand, and handles its
 * buttons. Change events from the data-context model and from the shared updater each post a
 * re-render to the UI thread. The handlers copy the referral link, apply a promo code, open links
 * or a temp log file, and install or check for updates.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace QuareVik.Views;

public partial class MoreView : UserControl
{
    /// <summary>
    /// There is no null check here, so handlers and renders need an AppModel already set as the
    /// data context.
    /// </summary>
    private AppModel Model => (AppModel)DataContext!;

    public MoreView()
    {
        InitializeComponent();
        // Post keeps renders on the UI thread whichever thread raises the change, and the direct
        // Render call shows state that already exists.
        DataContextChanged += (_, __) => { Model.PropertyChanged += (_, __) => Dispatcher.UIThread.Post(Render); Render(); };
        Updater.Shared.PropertyChanged += (_, __) => Dispatcher.UIThread.Post(RenderUpdate);
        RenderUpdate();
    }

    private void Render()
    {
        var r = Model.Referral;
        // A null referral leaves the badge and text as they were.
        if (r != null)
        {
            RefBadge.Text = $"+{r.days_paid} дней бесплатно";
            RefText.Text = $"Другу — {Words.Days(r.days_friend)} сразу. Вам — {Words.Days(r.days_invite)} за каждого и ещё {Words.Days(r.days_paid)}, когда он впервые оплатит подписку.";
        }
    }

    private void RenderUpdate()
    {
        var u = Updater.Shared;
        if (u.Available is { } v)
        {
            VersionText.Text = "Есть версия " + v.version_name;
            UpdateNotes.Text = v.notes;
            // A negative Progress means no install is running. For example, 40 shows "Обновляю: 40
            // %" with the button disabled, while -1 offers the install with the button enabled.
            UpdateBtn.Content = u.Progress >= 0 ? $"Обновляю: {u.Progress} %" : "Обновить сейчас";
            UpdateBtn.IsEnabled = u.Progress < 0;
        }
        else
        {
            VersionText.Text = $"Версия {Store.AppVersion} — самая свежая";
            UpdateNotes.Text = "";
            UpdateBtn.Content = "Проверить обновление";
            UpdateBtn.IsEnabled = true;
        }
        UpdateMsg.Text = u.Message ?? "";
    }

    private async void CopyRef_Click(object? sender, RoutedEventArgs e)
    {
        var r = Model.Referral;
        if (r == null) return;
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip != null)
        {
            await clip.SetTextAsync(r.link);
            Model.Flash("Ссылка скопирована — отправьте другу", false);
        }
    }

    private async void Promo_Click(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(Promo.Text))
        {
            await Model.ApplyPromo(Promo.Text!);
            // The box is cleared only after ApplyPromo finishes.
            Promo.Text = "";
        }
    }

    private void Support_Click(object? sender, RoutedEventArgs e)
        => AppModel.Open(Model.Me?.support_url ?? "https://t.me/quarevikbot");

    private void Cabinet_Click(object? sender, RoutedEventArgs e)
        => AppModel.Open("https://quarevik.example/account");

    private async void Log_Click(object? sender, RoutedEventArgs e)
    {
        var lines = await Core.Log();
        var path = Path.Combine(Path.GetTempPath(), "lormevex-log.txt");
        // An empty log still writes one placeholder line, so the opened file is not blank. Each
        // run overwrites the same temp file name.
        await File.WriteAllLinesAsync(path, lines.Count > 0 ? lines : new() { "Журнал пуст" });
        AppModel.Open(path);
    }

    private async void Update_Click(object? sender, RoutedEventArgs e)
    {
        // The one button installs when an update is known and otherwise runs a check.
        if (Updater.Shared.Available != null) await Updater.Shared.Install();
        else await Updater.Shared.Check(false);
    }
}
