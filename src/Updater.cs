/*
 * Checks the server for a newer build and downloads its installer to the temp folder, reporting
 * progress. It confirms the file looks like a Windows executable, then starts a hidden cmd script
 * that waits for the installer and relaunches this app. Finally it passes the installer path to
 * Core.Update and exits. State lives in observable properties on the Shared instance: Available
 * holds the found version, Progress is -1 when idle and 0 to 100 while installing, and Message
 * carries text for the user.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuareVik;

/// <summary>
/// Обновление: проверяет версию, качает установщик и запускает его,
/// после установки приложение запускается заново
/// </summary>
public partial class Updater : ObservableObject
{
    public static Updater Shared { get; } = new();

    [ObservableProperty] private AppVersion? available;
    [ObservableProperty] private int progress = -1; // -1 нет, иначе проценты
    [ObservableProperty] private string? message;

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// When auto is true, errors and the up-to-date result stay silent, and installation starts at
    /// once if AutoUpdate is on. A manual check only sets Available.
    /// </summary>
    public async Task Check(bool auto = true)
    {
        try
        {
            var v = await Api.Version();
            // Equal build numbers count as current; only a strictly larger version_code is an
            // update.
            if (v.version_code <= Store.AppBuild)
            {
                if (!auto) Message = "У вас самая свежая версия";
                return;
            }
            Available = v;
            if (auto && Store.AutoUpdate) await Install();
        }
        catch (Exception e)
        {
            if (!auto) Message = e.Message;
        }
    }

    public async Task Install()
    {
        var v = Available;
        // Progress >= 0 means an install is already running, so a second call returns without
        // downloading again.
        if (v == null || Progress >= 0) return;
        Progress = 0;
        Message = null;
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "QuareVik-Setup.exe");
            using (var res = await http.GetAsync(v.url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // Without a Content-Length header total stays 0, and Progress stays at 0 for the
                // whole download.
                var total = res.Content.Headers.ContentLength ?? 0;
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = File.Create(path);
                var buf = new byte[81920];
                long done = 0; int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // The download fills 0 to 90 percent; for example, 45 of 50 MB gives 45*90/50
                    // = 81. Multiplying before dividing keeps integer precision.
                    if (total > 0) Progress = (int)(done * 90 / total);
                }
            }
            // сервер мог отдать HTML вместо файла, проверяем подпись Windows-исполняемого файла
            await using (var fs = File.OpenRead(path))
            {
                var head = new byte[2];
                // Rejects files shorter than 2 bytes, files without the MZ header, and files under
                // 1,000,000 bytes.
                if (await fs.ReadAsync(head) < 2 || head[0] != 'M' || head[1] != 'Z' || fs.Length < 1_000_000)
                    throw new Exception("сервер отдал не установщик Windows");
            }
            Progress = 95;
            var self = Environment.ProcessPath ?? "";
            // The script waits 4 s, then polls every 2 s while QuareVik-Setup.exe or
            // QuareVik-Setup.tmp is running, then starts this executable with --minimized and
            // deletes itself.
            var script = Path.Combine(Path.GetTempPath(), "lormevex-relaunch.cmd");
            // ждём пока установщик поставит файлы, затем запускаем приложение новой версии
            await File.WriteAllTextAsync(script,
                $"@echo off\r\ntimeout /t 4 /nobreak >nul\r\n" +
                ":w\r\n" +
                "tasklist /FI \"IMAGENAME eq QuareVik-Setup.exe\" | find /I \"QuareVik-Setup.exe\" >nul && (timeout /t 2 /nobreak >nul & goto w)\r\n" +
                "tasklist /FI \"IMAGENAME eq QuareVik-Setup.tmp\" | find /I \"QuareVik-Setup.tmp\" >nul && (timeout /t 2 /nobreak >nul & goto w)\r\n" +
                $"start \"\" \"{self}\" --minimized\r\ndel \"%~f0\"\r\n");
            // Started as a separate process so it keeps running after Environment.Exit ends this
            // one.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            { UseShellExecute = false, CreateNoWindow = true });
            await Core.Update(path);
            Progress = 100;
            Message = "Обновление ставится, приложение перезапустится само через несколько секунд";
            // Gives the UI 1.5 s to show the final message before the process ends.
            await Task.Delay(1500);
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            // Resetting to -1 lets Install run again; Available is kept.
            Progress = -1;
            Message = "Не удалось обновиться: " + e.Message;
        }
    }
}
