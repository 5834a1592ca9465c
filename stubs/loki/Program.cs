// Stand-in for Grafana Loki, which these machines lack: takes what the service's Loki sink pushes to
// /loki/api/v1/push (JSON: streams, each with its labels and [timestamp, line] values), prints each line
// with its stream's labels and the Basic credentials' login, and answers 204 as Loki does.
// Setting (environment): LOKI_PORT (3100).
using System.Net;
using System.Text;
using System.Text.Json;

var port = Environment.GetEnvironmentVariable("LOKI_PORT") ?? "3100";
var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Loki stand-in listening on http://localhost:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    context.Response.StatusCode = 404;
    if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/loki/api/v1/push")
    {
        var authorization = request.Headers["Authorization"] ?? "";
        var login = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':')[0] : "";
        using var body = await JsonDocument.ParseAsync(request.InputStream);
        foreach (var stream in body.RootElement.GetProperty("streams").EnumerateArray())
        {
            foreach (var value in stream.GetProperty("values").EnumerateArray())
            {
                Console.WriteLine($"{stream.GetProperty("stream")} login={login} {value[1]}");
            }
        }
        context.Response.StatusCode = 204;
    }
    context.Response.Close();
}
