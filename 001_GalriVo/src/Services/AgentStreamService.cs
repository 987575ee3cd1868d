using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// The record of what agents do while they run: one file per day (yyyy-MM-dd.jsonl) in
/// StreamFolder, one JSON line per step with time, source, task and run. A step holds either the
/// agent's own stream line ("line": one JSON object with a "type") or a status the board wrote
/// itself ("kind", "text"). The agent's lines are read into kinds when they are loaded, so a line
/// no rule reads stays visible as kind "roh".
/// </summary>
public static class AgentStreamService
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, long> ReadOffsets = new(StringComparer.OrdinalIgnoreCase);
    private static FileSystemWatcher? _watcher;

    public static event Action<IReadOnlyList<AgentStreamEvent>>? EventsAppended;

    public static string StreamFolder => Path.Combine(BoardStore.BoardRoot, "agent-stream");

    /// <summary>The steps of today and the days before it, oldest first, at most the newest maxEvents.</summary>
    public static IReadOnlyList<AgentStreamEvent> LoadRecent(int days, int maxEvents)
    {
        var events = new List<AgentStreamEvent>();
        var firstDay = DateTime.Today.AddDays(1 - Math.Max(1, days));
        foreach (var file in StreamFiles())
        {
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                && day >= firstDay)
            {
                events.AddRange(ReadFrom(file, 0).Lines.Select(Parse).OfType<AgentStreamEvent>());
            }
        }
        return events.Count > maxEvents ? events.GetRange(events.Count - maxEvents, maxEvents) : events;
    }

    /// <summary>What is in the files now counts as seen; watching reports only what comes after.</summary>
    public static void MarkAllRead()
    {
        lock (Gate)
        {
            foreach (var file in StreamFiles())
                ReadOffsets[file] = new FileInfo(file).Length;
        }
    }

    public static void StartWatching()
    {
        lock (Gate)
        {
            if (_watcher is not null)
                return;
            Directory.CreateDirectory(StreamFolder);
            _watcher = new FileSystemWatcher(StreamFolder, "*.jsonl")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Changed += (_, e) => ReportNewLines(e.FullPath);
            _watcher.Created += (_, e) => ReportNewLines(e.FullPath);
            _watcher.EnableRaisingEvents = true;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            foreach (var file in StreamFiles())
            {
                try { File.Delete(file); }
                catch (IOException) { }
            }
            ReadOffsets.Clear();
        }
    }

    /// <summary>
    /// Appends one step to today's file in the given stream folder and returns it as read back:
    /// an agent line (rawLine) or a status of the board's own (kind and text).
    /// </summary>
    public static AgentStreamEvent Append(string folder, string source, string taskId, string runId, string? rawLine, string? kind = null, string? text = null)
    {
        var step = new JsonObject
        {
            ["utc"] = DateTime.UtcNow,
            ["source"] = source,
            ["taskId"] = taskId,
            ["runId"] = runId
        };
        if (rawLine is not null)
            step["line"] = rawLine;
        else
        {
            step["kind"] = kind;
            step["text"] = text;
        }
        var json = step.ToJsonString();
        lock (Gate)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl"), json + "\n");
        }
        return Parse(json)!;
    }

    /// <summary>Null for a blank line; a line that is no step, or an agent line no rule reads, is kind "roh".</summary>
    public static AgentStreamEvent? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;
        var step = new AgentStreamEvent { Source = AgentStreamSources.Unbekannt, Kind = AgentStreamKinds.Roh, Text = line.Trim() };
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return step;
            if (root.TryGetProperty("utc", out var utc) && utc.TryGetDateTime(out var time))
                step.TimestampUtc = time.ToUniversalTime();
            step.Source = Text(root, "source") ?? step.Source;
            step.TaskId = Text(root, "taskId") ?? "";
            step.RunId = Text(root, "runId") ?? "";
            if (Text(root, "kind") is { } kind)
            {
                step.Kind = kind;
                step.Text = Text(root, "text") ?? "";
                step.Detail = Text(root, "detail");
            }
            else if (Text(root, "line") is { } raw)
            {
                step.Text = raw;
                ReadAgentLine(raw, step);
            }
        }
        catch (JsonException)
        {
        }
        return step;
    }

    /// <summary>
    /// The agent's stream-json: system (start), user (the task handed over), thinking, assistant
    /// (answer text), tool_call (started/completed, one property named after the tool), result and
    /// error. Anything else leaves the step as "roh".
    /// </summary>
    private static void ReadAgentLine(string raw, AgentStreamEvent step)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return;
        switch (Text(root, "type"))
        {
            case "system":
                step.Kind = AgentStreamKinds.Status;
                step.Text = Text(root, "model") is { Length: > 0 } model ? "Agent gestartet · Modell " + model : "Agent gestartet";
                step.Detail = Text(root, "cwd");
                break;
            case "user":
                step.Kind = AgentStreamKinds.Status;
                step.Text = "Auftrag übergeben";
                step.Detail = MessageText(root);
                break;
            case "thinking":
                step.Kind = AgentStreamKinds.Denken;
                step.Text = Text(root, "text") ?? "";
                break;
            case "assistant":
                step.Kind = AgentStreamKinds.Antwort;
                step.Text = MessageText(root);
                break;
            case "tool_call" when root.TryGetProperty("tool_call", out var call) && call.ValueKind == JsonValueKind.Object:
                var tool = call.EnumerateObject().FirstOrDefault();
                step.Kind = AgentStreamKinds.Werkzeug;
                step.Text = (tool.Value.ValueKind == JsonValueKind.Undefined ? "Werkzeug" : tool.Name)
                    + (Text(root, "subtype") == "completed" ? " fertig" : " gestartet");
                step.Detail = tool.Value.ValueKind == JsonValueKind.Object && tool.Value.TryGetProperty("args", out var args) ? args.GetRawText() : null;
                break;
            case "result":
                var failed = root.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True;
                step.Kind = failed ? AgentStreamKinds.Fehler : AgentStreamKinds.Ergebnis;
                step.Text = (failed ? "Lauf beendet mit Fehler: " : "") + (Text(root, "result") ?? "");
                step.Detail = root.TryGetProperty("duration_ms", out var ms) && ms.TryGetInt64(out var duration) ? $"{duration} ms" : null;
                break;
            case "error":
                step.Kind = AgentStreamKinds.Fehler;
                step.Text = Text(root, "message") ?? raw;
                break;
        }
    }

    private static string MessageText(JsonElement root) =>
        root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object
        && message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? string.Join("", content.EnumerateArray().Select(part => Text(part, "text")).OfType<string>())
            : "";

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static string[] StreamFiles() =>
        Directory.Exists(StreamFolder) ? Directory.GetFiles(StreamFolder, "*.jsonl").Order(StringComparer.Ordinal).ToArray() : [];

    private static void ReportNewLines(string file)
    {
        List<AgentStreamEvent> added;
        lock (Gate)
        {
            var (lines, end) = ReadFrom(file, ReadOffsets.GetValueOrDefault(file));
            ReadOffsets[file] = end;
            added = lines.Select(Parse).OfType<AgentStreamEvent>().ToList();
        }
        if (added.Count > 0)
            EventsAppended?.Invoke(added);
    }

    /// <summary>
    /// The complete lines from offset on and the offset after the last of them; a file shorter
    /// than the offset was cleared and is read from its start.
    /// </summary>
    private static (List<string> Lines, long End) ReadFrom(string file, long offset)
    {
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (offset > stream.Length)
                offset = 0;
            stream.Position = offset;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
            var complete = bytes.LastIndexOf((byte)'\n') + 1;
            var lines = Encoding.UTF8.GetString(bytes[..complete]).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            return (lines, offset + complete);
        }
        catch (IOException)
        {
            return ([], offset);
        }
    }
}
