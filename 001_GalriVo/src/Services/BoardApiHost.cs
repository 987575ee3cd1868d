using System.Net;
using System.Text;
using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// The board's HTTP API for the phone: <c>/api/health</c> without a token, the phone page under
/// <c>/mobile/</c>, and token-checked routes to read the board, add a task and change its status.
/// </summary>
public sealed class BoardApiHost
{
    public static BoardApiHost Instance { get; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly object BoardWriteGate = new();
    private readonly object _gate = new();
    private HttpListener? _listener;
    private bool _listenAllInterfaces;
    private volatile string _token = "";

    public event Action? StatusChanged;

    public string StatusMessage { get; private set; } = "API aus";
    public bool IsRunning => _listener?.IsListening == true;
    public int Port { get; private set; }

    /// <summary>
    /// Starts the host, or restarts it when the port or the binding changed; a new token applies at
    /// once. Throws when the port cannot be bound.
    /// </summary>
    public void ApplySettings(BoardApiSettings settings)
    {
        lock (_gate)
        {
            _token = settings.ApiToken;
            if (IsRunning && Port == settings.Port && _listenAllInterfaces == settings.ListenAllInterfaces)
                return;

            CloseListener();
            Port = settings.Port;
            _listenAllInterfaces = settings.ListenAllInterfaces;
            var listener = new HttpListener();
            // "+" needs the URL reservation made by tools\Setup-BoardApiUrlAcl.ps1; localhost does not.
            listener.Prefixes.Add($"http://{(settings.ListenAllInterfaces ? "+" : "localhost")}:{settings.Port}/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                listener.Close();
                StatusMessage = $"API-Fehler auf Port {settings.Port}: {ex.Message}";
                AppDiagnostics.LogException("API", ex, "Port " + settings.Port);
                StatusChanged?.Invoke();
                throw;
            }

            _listener = listener;
            _ = ListenAsync(listener);
            StatusMessage = $"API läuft · Port {Port} · {(_listenAllInterfaces ? "alle Netze" : "nur localhost")}";
        }

        AppDiagnostics.Log("API", StatusMessage);
        StatusChanged?.Invoke();
    }

    /// <summary>Safe when never started or already stopped.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_listener is null)
                return;
            CloseListener();
            StatusMessage = "API gestoppt";
        }

        AppDiagnostics.Log("API", StatusMessage);
        StatusChanged?.Invoke();
    }

    private void CloseListener()
    {
        _listener?.Close();
        _listener = null;
    }

    private async Task ListenAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            // The page may also be served from the web host (Hostinger), so other origins may call.
            response.AddHeader("Access-Control-Allow-Origin", "*");
            var path = request.Url!.AbsolutePath;
            if (request.HttpMethod == "OPTIONS")
            {
                response.AddHeader("Access-Control-Allow-Headers", "Authorization, Content-Type");
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.StatusCode = 204;
            }
            else if (path == "/api/health")
                await WriteJsonAsync(response, 200, new { ok = true, app = "GalriVo", port = Port, utc = DateTime.UtcNow });
            else if (path == "/mobile")
                response.Redirect("/mobile/");
            else if (path.StartsWith("/mobile/", StringComparison.Ordinal))
                await ServeMobileFileAsync(response, Uri.UnescapeDataString(path["/mobile/".Length..]));
            else if (!path.StartsWith("/api/", StringComparison.Ordinal))
                await WriteJsonAsync(response, 404, new { error = "Nicht gefunden" });
            else if (request.Headers["Authorization"] != "Bearer " + _token || string.IsNullOrEmpty(_token))
                await WriteJsonAsync(response, 401, new { error = "Token fehlt oder falsch" });
            else
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                var (status, result) = Route(request.HttpMethod, path, body);
                await WriteJsonAsync(response, status, result);
            }
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            await WriteJsonAsync(response, 409, new { error = ex.Message });
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("API", ex, request.HttpMethod + " " + request.Url?.AbsolutePath);
            try { await WriteJsonAsync(response, 500, new { error = ex.Message }); }
            catch (Exception) { /* the client is gone */ }
        }
        finally
        {
            response.Close();
        }
    }

    private static (int Status, object Body) Route(string method, string path, string body)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (method == "GET" && segments is ["api", "board"])
        {
            var board = BoardStore.LoadBoard();
            return (200, new
            {
                columns = BoardStatuses.ActiveColumns.Select(s => new { id = s, name = BoardStatuses.DisplayName(s) }),
                projects = BoardProjects.All,
                tasks = board.Tasks
            });
        }

        try
        {
            if (method == "POST" && segments is ["api", "tasks"])
                return AddTask(JsonSerializer.Deserialize<NewTaskRequest>(body, JsonOptions) ?? new NewTaskRequest());
            if (method == "POST" && segments is ["api", "tasks", var id, "status"])
                return MoveTask(id, JsonSerializer.Deserialize<StatusRequest>(body, JsonOptions)?.Status ?? "");
        }
        catch (JsonException)
        {
            return (400, new { error = "Ungültiges JSON" });
        }

        return (404, new { error = "Nicht gefunden" });
    }

    /// <summary>The rules of the board window's "Neue Aufgabe".</summary>
    private static (int, object) AddTask(NewTaskRequest r)
    {
        var title = r.Title?.Trim() ?? "";
        if (title.Length == 0)
            return (400, new { error = "Bitte einen Titel eingeben." });

        lock (BoardWriteGate)
        {
            var board = BoardStore.LoadBoard();
            var now = DateTime.UtcNow;
            var task = new AgentTask
            {
                Id = BoardStore.FreeTaskId(board, $"{now:yyyy-MM-dd}-{Slugify(title)}"),
                Project = string.IsNullOrWhiteSpace(r.Project) ? "General" : r.Project.Trim(),
                Title = title,
                Description = r.Description?.Trim() ?? "",
                DoneWhen = r.DoneWhen?.Trim() ?? "",
                Status = BoardStatuses.Inbox,
                Priority = Math.Clamp(r.Priority ?? 3, 1, 9),
                CreatedUtc = now,
                UpdatedUtc = now,
                Log = [$"{DateTime.Now:yyyy-MM-dd HH:mm} Per Handy angelegt"]
            };
            board.Tasks.Add(task);
            Save(board, "Neue Task per Handy: " + task.Id);
            return (201, task);
        }
    }

    /// <summary>The rules of the board window's status buttons: only one task in_progress at a time.</summary>
    private static (int, object) MoveTask(string id, string status)
    {
        if (!BoardStatuses.ActiveColumns.Contains(status))
            return (400, new { error = "Unbekannter Status: " + status });

        lock (BoardWriteGate)
        {
            var board = BoardStore.LoadBoard();
            var task = board.Tasks.FirstOrDefault(t => t.Id == id);
            if (task is null)
                return (404, new { error = "Task nicht gefunden: " + id });

            if (status == BoardStatuses.InProgress)
            {
                foreach (var other in board.Tasks.Where(t => t.Status == BoardStatuses.InProgress && t != task))
                {
                    other.Status = BoardStatuses.Ready;
                    other.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Zurück auf ready (andere Task gestartet)");
                    other.UpdatedUtc = DateTime.UtcNow;
                }
            }

            task.Status = status;
            task.UpdatedUtc = DateTime.UtcNow;
            task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Status → {BoardStatuses.DisplayName(status)} (Handy)");
            Save(board, "Task " + task.Id + " → " + status + " (Handy)");
            return (200, task);
        }
    }

    private static void Save(BoardDocument board, string logLine)
    {
        BoardStore.SaveBoard(board);
        AppDiagnostics.Log("API", logLine);
        BoardOperations.NotifyBoardChanged();
    }

    /// <summary>The id suffix the board window gives new tasks (at most 40 characters, no dash runs).</summary>
    private static string Slugify(string text)
    {
        var lower = new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        while (lower.Contains("--", StringComparison.Ordinal))
            lower = lower.Replace("--", "-", StringComparison.Ordinal);
        return lower.Length > 40 ? lower[..40].TrimEnd('-') : lower;
    }

    private static async Task ServeMobileFileAsync(HttpListenerResponse response, string relative)
    {
        var root = Path.GetFullPath(RemoteSetupService.MobilePwaDirectory);
        var file = Path.GetFullPath(Path.Combine(root, relative.Length == 0 ? "index.html" : relative));
        if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
        {
            await WriteJsonAsync(response, 404, new { error = "Nicht gefunden" });
            return;
        }

        response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".json" or ".webmanifest" => "application/json; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            _ => "application/octet-stream"
        };
        response.AddHeader("Cache-Control", "no-store");
        var bytes = await File.ReadAllBytesAsync(file);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private sealed record NewTaskRequest(string? Title = null, string? Description = null, string? DoneWhen = null, string? Project = null, int? Priority = null);

    private sealed record StatusRequest(string? Status);
}
