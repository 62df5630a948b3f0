// Runs the stand-ins: the API on http://localhost:<--port, 5080> and the SOCKS5 tunnel port 10808.
// --version-code N makes the API offer that app build.
using Stubs;

var port = args.SkipWhile(a => a != "--port").Skip(1).FirstOrDefault() ?? "5080";
var api = new ApiStub();
if (args.SkipWhile(a => a != "--version-code").Skip(1).FirstOrDefault() is { } v) api.VersionCode = int.Parse(v);
var app = api.Start("http://localhost:" + port);
new Socks5Stub().Start();
Console.WriteLine($"API stand-in on http://localhost:{port}, SOCKS5 stand-in on 127.0.0.1:10808");
app.WaitForShutdown();
