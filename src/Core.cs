/*
 * Client for a background service reached over a named pipe, with one JSON line per request and
 * one per response. Each public method sends an anonymous object with a cmd field through Send,
 * using its own timeout. Status, Disconnect and Log turn failures into a fallback value, while
 * Connect and Update throw with the service's error. Off Windows, Send skips the pipe and
 * simulates the service with an in-memory status.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace QuareVik;

public class CoreStatus
{
    /// <summary>
    /// Lower-case property names match the JSON keys directly, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    public string state { get; set; } = "off";
    public DateTime? since { get; set; }
    public string? server { get; set; }
    public string version { get; set; } = "";
    public string? error { get; set; }
}

internal class CoreResponse { public bool ok { get; set; } public string? error { get; set; } public CoreStatus? status { get; set; } public List<string>? lines { get; set; } }

// Клиент службы через именованный канал.
public static class Core
{
    const string Pipe = "quarevik";
    static readonly JsonSerializerOptions json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static readonly bool Mock = !OperatingSystem.IsWindows();
    static CoreStatus mock = new() { state = "off", version = "mock" };

    static async Task<CoreResponse> Send(object req, int timeoutMs = 20000)
    {
        if (Mock)
        {
            string j = JsonSerializer.Serialize(req);
            // The mock reads cmd by round-tripping the request through JSON into a dictionary.
            // "connect" shows "connecting" for 1.5 s, then "on" with server set to the request's
            // name; any other command except "disconnect" returns the current status unchanged.
            string cmd = JsonSerializer.Deserialize<Dictionary<string, object>>(j)!["cmd"].ToString()!;
            if (cmd == "connect") { mock = new() { state = "connecting", version = "mock" }; await Task.Delay(1500); mock = new() { state = "on", since = DateTime.UtcNow, server = JsonSerializer.Deserialize<Dictionary<string, object>>(j)!["name"].ToString(), version = "mock" }; }
            else if (cmd == "disconnect") mock = new() { state = "off", version = "mock" };
            return new() { ok = true, status = mock, lines = new() { "mock core" } };
        }
        using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut);
        // Waits up to 2 s for the pipe, and any connection failure becomes a message asking to
        // reinstall.
        try { await pipe.ConnectAsync(2000); } catch { throw new Exception("Служба QuareVik не запущена. Переустановите приложение."); }
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        var reader = new StreamReader(pipe);
        // Null request fields are omitted, while the response is parsed with default options.
        await writer.WriteLineAsync(JsonSerializer.Serialize(req, json));
        var line = reader.ReadLineAsync();
        // The read races the timeout; on timeout this throws, and the using declaration disposes
        // the pipe under the pending read.
        if (await Task.WhenAny(line, Task.Delay(timeoutMs)) != line) throw new Exception("Служба не отвечает");
        // A null line means the service closed the pipe; a JSON body of null gives a fallback with
        // ok false.
        return JsonSerializer.Deserialize<CoreResponse>(await line ?? throw new Exception("Служба закрыла соединение"))
            ?? new CoreResponse { error = "пустой ответ" };
    }

    public static async Task<CoreStatus?> Status()
    {
        // Short 3 s timeout; any failure returns null instead of throwing.
        try { return (await Send(new { cmd = "status" }, 3000)).status; } catch { return null; }
    }

    public static async Task<CoreStatus> Connect(ServerProfile p)
    {
        // The 40 s timeout covers tunnel setup; on success the response is expected to carry a
        // status.
        var r = await Send(new { cmd = "connect", config = p.Config, server = p.Server, name = p.Name }, 40000);
        if (!r.ok) throw new Exception(r.error ?? "Не удалось подключиться");
        return r.status!;
    }

    /// <summary>
    /// Errors are swallowed, so callers cannot tell whether the service received the request.
    /// </summary>
    public static async Task Disconnect() { try { await Send(new { cmd = "disconnect" }, 20000); } catch { } }

    // Обновление ставит служба.
    public static async Task Update(string installerPath)
    {
        var r = await Send(new { cmd = "update", path = installerPath }, 20000);
        if (!r.ok) throw new Exception(r.error ?? "Обновление не запустилось");
    }

    public static async Task<List<string>> Log()
    {
        try { return (await Send(new { cmd = "log" }, 20000)).lines ?? new(); } catch { return new(); }
    }
}
