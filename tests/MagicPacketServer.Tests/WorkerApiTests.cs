/*
 * Starts the Worker through WebApplicationFactory on its top-level Program and calls its HTTP API:
 * info routes, power actions, media keys, keep-awake, the password guard and request logging. One
 * factory, and so one server, is shared by the class's tests. Parallel runs are turned off for the
 * assembly because tests change the shared keep-awake state and the auth config file on disk.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MagicPacketServer.Core.Security;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicPacketServer.Tests;

/// <summary>One test a job of the Worker's API, through Program as it joins them, on the stand-in in stubs/.</summary>
public sealed class WorkerApiTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Each successful control call and status call must answer with exactly this JSON.
    /// </summary>
    private const string Ok = """{"status":true}""";

    private readonly HttpClient _client;

    public WorkerApiTests(WebApplicationFactory<Program> factory)
    {
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task Info_answers_status_and_version()
    {
        Assert.Equal(Ok, await _client.GetStringAsync("/info/status"));
        Assert.Equal("""{"version":"2.0.0"}""", await _client.GetStringAsync("/info/version"));
    }

    [Fact]
    public async Task Power_actions_answer_at_once_with_and_without_timeout()
    {
        foreach (var action in new[] { "shutdown", "reboot", "sleep", "hibernate", "lock" })
        {
            // Each action must answer OK both with no body and with a timeout of 3.
            await AssertOk(await _client.PostAsync("/control/" + action, null));
            await AssertOk(await _client.PostAsJsonAsync("/control/" + action, new { timeout = 3 }));
        }

        // A timeout that is not a number must be rejected with 400 and the fixed error body.
        await AssertBadBody("/control/shutdown", """{"timeout":"soon"}""");
    }

    [Fact]
    public async Task Media_keys_are_sent()
    {
        foreach (var key in new[] { "play", "next", "previous", "volume-up", "volume-down", "mute" })
        {
            await AssertOk(await _client.PostAsync("/control/media/" + key, null));
        }
    }

    [Fact]
    public async Task Keep_awake_turns_on_for_a_duration_or_until_cancelled()
    {
        // A 60-second duration must give an expiry 50 to 60 seconds after now, which leaves room
        // for the time the request takes.
        await AssertOk(await _client.PostAsJsonAsync("/control/keepawake", new { duration = 60 }));
        var info = await GetInfoAsync();
        var expiresAt = info.GetProperty("keepAwake").GetProperty("expiresAt").GetDateTimeOffset();
        Assert.True(info.GetProperty("keepAwake").GetProperty("active").GetBoolean());
        Assert.InRange(expiresAt - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(60));
        // The battery object must be reported as unavailable, with its three other fields present
        // as null.
        Assert.Equal(
            """{"available":false,"percent":null,"charging":null,"onAcPower":null}""",
            info.GetProperty("battery").GetRawText());

        await AssertOk(await _client.PostAsync("/control/keepawake/cancel", null));
        Assert.False((await GetInfoAsync()).GetProperty("keepAwake").GetProperty("active").GetBoolean());

        // A truncated JSON body must give 400 and leave keep-awake off.
        await AssertBadBody("/control/keepawake", """{"duration":""");
        Assert.False((await GetInfoAsync()).GetProperty("keepAwake").GetProperty("active").GetBoolean());

        // With no body, keep-awake turns on with no expiry. The closing cancel leaves the state
        // off for the class's other tests.
        await AssertOk(await _client.PostAsync("/control/keepawake", null));
        Assert.Equal("""{"active":true,"expiresAt":null}""", (await GetInfoAsync()).GetProperty("keepAwake").GetRawText());
        await AssertOk(await _client.PostAsync("/control/keepawake/cancel", null));
    }

    [Fact]
    public async Task Saved_password_guards_control_until_turned_off()
    {
        // The saved config file is read first and then restored, or deleted, in finally, because
        // the store writes the same file the server reads.
        var original = File.Exists(ApiAuthConfigStore.FilePath) ? File.ReadAllText(ApiAuthConfigStore.FilePath) : null;
        try
        {
            var (hash, salt) = PasswordHasher.HashPassword("s3cret");
            ApiAuthConfigStore.Save(new ApiAuthConfig().WithPassword(hash, salt));

            // A null header value and a wrong password must each be refused with 401 and the fixed
            // JSON error.
            foreach (var password in new[] { null, "wrong" })
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "/control/info");
                request.Headers.Add("X-MPS-Password", password);
                var denied = await _client.SendAsync(request);
                Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
                Assert.Equal("""{"ok":false,"error":"Unauthorized"}""", await denied.Content.ReadAsStringAsync());
            }

            using var custom = new HttpRequestMessage(HttpMethod.Get, "/control/info");
            custom.Headers.Add("X-MPS-Password", "s3cret");
            // The same password must be accepted both from the custom header and as a bearer
            // token, while /info/status stays open under the password.
            Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(custom)).StatusCode);
            using var bearer = new HttpRequestMessage(HttpMethod.Get, "/control/info");
            bearer.Headers.Add("Authorization", "Bearer s3cret");
            Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(bearer)).StatusCode);
            Assert.Equal(Ok, await _client.GetStringAsync("/info/status"));

            // A disabled and cleared config opens the control routes again. A malformed file must
            // then make the request fail with 500 rather than let it through.
            ApiAuthConfigStore.Save(ApiAuthConfigExtensions.Disabled().Cleared());
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/control/info")).StatusCode);

            File.WriteAllText(ApiAuthConfigStore.FilePath, "{");
            Assert.Equal(HttpStatusCode.InternalServerError, (await _client.GetAsync("/control/info")).StatusCode);
        }
        finally
        {
            if (original is null)
                File.Delete(ApiAuthConfigStore.FilePath);
            else
                File.WriteAllText(ApiAuthConfigStore.FilePath, original);
        }
    }

    [Fact]
    public async Task Requests_are_logged_to_the_logs_folder_with_their_level()
    {
        // The cancel call makes the Worker write an Information entry that names its source, and
        // that entry must appear in the newest log.
        await AssertOk(await _client.PostAsync("/control/keepawake/cancel", null));

        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MagicPacketServer", "logs");
        var newest = new DirectoryInfo(logs).GetFiles("*.log").MaxBy(f => f.LastWriteTimeUtc)!;
        // FileShare.ReadWrite lets this read the file while the server's logger keeps it open for
        // writing.
        using var reader = new StreamReader(new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("[INF] ControlEndpoints: keepawake cancelled", await reader.ReadToEndAsync());
    }

    private async Task<JsonElement> GetInfoAsync()
        => (await _client.GetFromJsonAsync<JsonElement>("/control/info"));

    private async Task AssertBadBody(string route, string body)
    {
        // Posts the body as-is with an application/json content type, so malformed JSON reaches
        // the server's parser.
        var response = await _client.PostAsync(route, new StringContent(body, null, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("""{"ok":false,"error":"Invalid request body."}""", await response.Content.ReadAsStringAsync());
    }

    private static async Task AssertOk(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(Ok, await response.Content.ReadAsStringAsync());
    }
}
