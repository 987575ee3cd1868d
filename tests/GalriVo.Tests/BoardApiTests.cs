/*
 * Integration tests for the board HTTP API host, its settings store, the connection and setup
 * checks and the bug report. Every request goes through Send against the shared BoardApiHost
 * singleton on this test's own port. Dispose stops that host, releases the client, and then runs
 * TestRoot's cleanup.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.Tests;

public class BoardApiTests : TestRoot
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test picks its own free port.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly HttpClient _client = new();

    /// <summary>
    /// The host listens on loopback only and expects the token geheim, which Send uses by default.
    /// </summary>
    private BoardApiSettings Settings() => new() { Port = _port, ApiToken = "geheim", ListenAllInterfaces = false };

    private string Url(string path) => $"http://localhost:{_port}{path}";

    /// <summary>
    /// A null body makes a GET, and any other body makes a JSON POST. A null token sends no
    /// Authorization header, which the unauthorised cases rely on.
    /// </summary>
    private Task<HttpResponseMessage> Send(string path, object? body = null, string? token = "geheim")
    {
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Url(path));
        if (token is not null)
            request.Headers.Authorization = new("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        return _client.SendAsync(request);
    }

    /// <summary>
    /// Stopping the host here frees the port even when a test fails before its own Stop.
    /// </summary>
    public override void Dispose()
    {
        BoardApiHost.Instance.Stop();
        _client.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task Phone_job_reads_the_board_adds_and_moves_a_task_and_serves_the_page()
    {
        var board = BoardStore.LoadBoard();
        // This task is already in progress, and the asserts below expect it to drop to Ready when
        // another task is moved to in progress.
        board.Tasks.Add(new AgentTask { Id = "laufend", Title = "Laufend", Status = BoardStatuses.InProgress, Priority = 2 });
        BoardStore.SaveBoard(board);
        var changes = 0;
        Action onChange = () => Interlocked.Increment(ref changes);
        BoardOperations.BoardChanged += onChange;
        try
        {
            BoardApiHost.Instance.ApplySettings(Settings());
            Assert.True(BoardApiHost.Instance.IsRunning);

            // Health answers without a token, while the board needs the exact bearer token. A
            // wrong token is refused just like a missing one.
            Assert.Equal(HttpStatusCode.OK, (await Send("/api/health", token: null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/api/board", token: null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/api/board", token: "falsch")).StatusCode);
            var read = await (await Send("/api/board")).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("laufend", read.GetProperty("tasks")[0].GetProperty("id").GetString());

            // The asserts below expect Inbox status and priority 12 capped to 9. They also expect
            // an id made of the UTC date and the slug fix-login-bug, with the punctuation dropped
            // and the double space collapsed.
            var added = await Send("/api/tasks", new { title = "Fix: Login  Bug!", project = "GewA", priority = 12 });
            Assert.Equal(HttpStatusCode.Created, added.StatusCode);
            var id = $"{DateTime.UtcNow:yyyy-MM-dd}-fix-login-bug";
            var stored = BoardStore.LoadBoard().Tasks.Single(t => t.Id == id);
            Assert.Equal((BoardStatuses.Inbox, "GewA", 9), (stored.Status, stored.Project, stored.Priority));

            var moved = await Send($"/api/tasks/{id}/status", new { status = BoardStatuses.InProgress });
            Assert.Equal(HttpStatusCode.OK, moved.StatusCode);
            var after = BoardStore.LoadBoard().Tasks;
            Assert.Equal(BoardStatuses.InProgress, after.Single(t => t.Id == id).Status);
            Assert.Equal(BoardStatuses.Ready, after.Single(t => t.Id == "laufend").Status);
            // The two events are the add and the status move; reads and the health check raise
            // none.
            Assert.Equal(2, changes);

            // The same title on the same day gets an id of its own.
            Assert.Equal(HttpStatusCode.Created, (await Send("/api/tasks", new { title = "Fix: Login  Bug!" })).StatusCode);
            var both = BoardStore.LoadBoard().Tasks;
            Assert.Equal(BoardStatuses.InProgress, both.Single(t => t.Id == id).Status);
            // The second task with the same slug gets the suffix -2, and the first keeps its id
            // and status.
            Assert.Equal(BoardStatuses.Inbox, both.Single(t => t.Id == id + "-2").Status);

            // The mobile page is fetched without a token and must still be served.
            var page = await _client.GetAsync(Url("/mobile/"));
            Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
            Assert.Contains("/api/board", await page.Content.ReadAsStringAsync());
        }
        finally
        {
            BoardOperations.BoardChanged -= onChange;
        }

        // Stop is called twice to show that a repeated stop is harmless. Binding a TcpListener to
        // the port afterwards shows the host released it.
        BoardApiHost.Instance.Stop();
        BoardApiHost.Instance.Stop();
        Assert.False(BoardApiHost.Instance.IsRunning);
        var again = new TcpListener(IPAddress.Loopback, _port);
        again.Start();
        again.Stop();
    }

    [Fact]
    public async Task Refused_writes_leave_the_board_unchanged()
    {
        // Loading first makes sure board.json exists, so its text can be compared afterwards.
        BoardStore.LoadBoard();
        BoardApiHost.Instance.ApplySettings(Settings());
        var before = File.ReadAllText(BoardStore.BoardPath);

        Assert.Equal(HttpStatusCode.BadRequest, (await Send("/api/tasks", new { title = "  " })).StatusCode);
        // Status archived is refused with 400, and a valid status for an unknown id gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("/api/tasks/x/status", new { status = "archived" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Send("/api/tasks/fehlt/status", new { status = "done" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/api/tasks", new { title = "x" }, token: null)).StatusCode);

        // The file text is compared, so any rewrite by a refused request would show.
        Assert.Equal(before, File.ReadAllText(BoardStore.BoardPath));
    }

    [Fact]
    public void A_port_in_use_makes_ApplySettings_throw_and_leaves_the_host_stopped()
    {
        // Holding the port on loopback makes the host's bind fail.
        var blocker = new TcpListener(IPAddress.Loopback, _port);
        blocker.Start();
        try
        {
            Assert.ThrowsAny<HttpListenerException>(() => BoardApiHost.Instance.ApplySettings(Settings()));
            Assert.False(BoardApiHost.Instance.IsRunning);
        }
        finally
        {
            blocker.Stop();
        }
    }

    [Fact]
    public void Settings_load_defaults_save_regenerate_the_token_and_write_the_page_config()
    {
        var defaults = BoardApiSettingsStore.Load();
        // Without a settings file, Load returns these defaults, and port 7841 comes back again
        // below once the file is corrupt.
        Assert.Equal((true, 7841, "", true), (defaults.Enabled, defaults.Port, defaults.ApiToken, defaults.ListenAllInterfaces));

        BoardApiSettingsStore.Save(Settings());
        var loaded = BoardApiSettingsStore.Load();
        Assert.Equal((_port, "geheim", false), (loaded.Port, loaded.ApiToken, loaded.ListenAllInterfaces));

        // RegenerateToken returns the new token and also persists it, as the reload shows.
        var token = BoardApiSettingsStore.RegenerateToken(loaded);
        Assert.NotEqual("geheim", token);
        Assert.Equal(token, BoardApiSettingsStore.Load().ApiToken);

        // A corrupt settings file gives the defaults rather than an exception.
        File.WriteAllText(BoardApiSettingsStore.SettingsPath, "{ kaputt");
        Assert.Equal(7841, BoardApiSettingsStore.Load().Port);

        try
        {
            // The config is written from loaded and must hold the regenerated token, so
            // RegenerateToken also updates the object passed in.
            RemoteSetupService.WritePwaAutoConfig(loaded);
            var config = JsonDocument.Parse(File.ReadAllText(RemoteSetupService.PwaConfigPath)).RootElement;
            Assert.Equal($"http://localhost:{_port}", config.GetProperty("apiBaseUrl").GetString());
            Assert.Equal(token, config.GetProperty("apiToken").GetString());
        }
        finally
        {
            // Deleted in finally, so the config file does not outlast the test.
            File.Delete(RemoteSetupService.PwaConfigPath);
        }
    }

    [Fact]
    public async Task Connection_test_reports_the_running_host_as_reachable()
    {
        BoardApiHost.Instance.ApplySettings(Settings());

        var report = await PcConnectionDiagnostics.RunConnectionTestsAsync();

        // The report is split on newlines, and exactly one line may start with Lokal.
        var local = report.Split('\n').Single(l => l.StartsWith("Lokal"));
        Assert.Contains($"localhost:{_port}/api/health → erreichbar (HTTP 200", local);
    }

    [Fact]
    public void Setup_check_sees_the_running_host_and_reports_the_missing_windows_setup()
    {
        BoardApiHost.Instance.ApplySettings(Settings());

        var status = RemoteSetupService.Evaluate(_port);

        Assert.True(status.ApiRunning);
        // A port with nothing listening must report the API as not running.
        Assert.False(RemoteSetupService.Evaluate(_port + 1).ApiRunning);
        // The test expects neither the URL ACL nor the firewall rule nor the overall readiness to
        // report OK.
        Assert.False(status.UrlAclOk || status.FirewallOk || status.ReadyForBiergarten);
    }

    [Fact]
    public void Bug_report_holds_page_task_counts_and_note_but_never_the_api_token()
    {
        BoardApiSettingsStore.Save(Settings());

        // The surrounding spaces in the note must be trimmed in the report.
        var report = AppDiagnostics.BuildReport(new DiagnosticsContext
        {
            CurrentPage = "Aufgaben",
            SelectedTaskSummary = "t-1 · Drucker einrichten (ready)",
            InboxCount = 3,
            DoneCount = 7,
            UserNote = "  Der Knopf reagiert nicht.  "
        });

        Assert.Contains("Aktive Seite:     Aufgaben", report);
        Assert.Contains("Ausgewählte Task: t-1 · Drucker einrichten (ready)", report);
        Assert.Contains("Inbox:      3", report);
        Assert.Contains("Fertig:     7", report);
        // Line endings are normalised so the block check holds whatever newline the report uses.
        Assert.Contains("NUTZER-ANMERKUNG\n----------------------------------------\nDer Knopf reagiert nicht.\n", report.ReplaceLineEndings("\n"));
        Assert.Contains("API-Token:        gesetzt", report);
        // The saved token geheim must not appear; the report only says that a token is set.
        Assert.DoesNotContain("geheim", report);
    }
}
