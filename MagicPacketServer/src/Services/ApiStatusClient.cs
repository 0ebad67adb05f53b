using System.Net.Http;
using System.Text.Json;

namespace MagicPacketServer.Services;

/// <summary>Asks the Worker on this machine, on the port of its appsettings.json, whether its API answers.</summary>
public sealed class ApiStatusClient : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>True when <c>GET /info/status</c> answers <c>{"status":true}</c>.</summary>
    public async Task<bool> GetStatusAsync()
    {
        try
        {
            var worker = WorkerPathResolver.Resolve();
            if (worker is null)
                return false;

            using var settings = JsonDocument.Parse(
                await File.ReadAllTextAsync(Path.Combine(Path.GetDirectoryName(worker)!, "appsettings.json")));
            var url = settings.RootElement.GetProperty("Urls").GetString()!.Split(';')[0]
                .Replace("*", "localhost").Replace("+", "localhost");
            var statusUrl = new UriBuilder(url) { Host = "127.0.0.1", Path = "/info/status" }.Uri;

            using var status = JsonDocument.Parse(await _http.GetStringAsync(statusUrl));
            return status.RootElement.GetProperty("status").GetBoolean();
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
