using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalriVo.Services;

/// <summary>
/// suche-test-settings.json beside board.json: the port of the checklist server and the search
/// URL that Auto-Fill queries with <c>?q=&lt;term&gt;&amp;limit=10</c>; it answers
/// <c>{"hits":[{"name":…,"path":…,"source":…}]}</c>, best hit first.
/// </summary>
public sealed class MasterSearchTestSettings
{
    public const string FileName = "suche-test-settings.json";

    public int Port { get; set; } = 47831;
    public string SearchUrl { get; set; } = "http://127.0.0.1:47832/api/search";
}

/// <summary>
/// Suche-Test: the checklist page (one result list per card of the expectations manifest), its
/// data file, Auto-Fill through the search service, the evaluation and the reset.
/// </summary>
public static class MasterSearchTestService
{
    public const string DataFileName = "suche-test-data.json";
    public const string TestHtmlFileName = "suche-test-lorbero-explorer.html";
    private const int MaxHits = 10;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };

    public static string DataFilePath => Path.Combine(BoardStore.BoardRoot, DataFileName);

    public static string RunsFolder => Path.Combine(BoardStore.BoardRoot, "suche-test-runs");

    public static string DocumentsFolder => Path.Combine(BoardStore.BoardRoot, "suche-test-dokumente");

    public static string ReportHtmlPath => MasterSearchTestEvaluationService.ReportHtmlPath;

    public static string BaseUrl => $"http://localhost:{LoadSettings().Port}";

    public static string TestHtmlUrl => BaseUrl + "/" + TestHtmlFileName;

    /// <summary>embed=1 lets the report fill the tools page's web view.</summary>
    public static string AuswertungHtmlUrl => BaseUrl + "/" + Path.GetFileName(ReportHtmlPath) + "?embed=1";

    public static string TestHtmlUrlWithRevision(int revision) => TestHtmlUrl + "?rev=" + revision;

    public static string AuswertungHtmlUrlWithRevision(int revision) => AuswertungHtmlUrl + "&rev=" + revision;

    private static MasterSearchTestSettings LoadSettings() =>
        ToolSettingsFile.Load<MasterSearchTestSettings>(MasterSearchTestSettings.FileName);

    public static MasterSearchTestEvaluationResult EvaluateAndReport() =>
        MasterSearchTestEvaluationService.EvaluateAndSave();

    /// <summary>All searches, then the evaluation with its report.</summary>
    public static async Task<(bool Ok, string Message)> RunFullPipelineAsync()
    {
        var (ok, message) = await RunAutoFillAsync().ConfigureAwait(false);
        try
        {
            var evaluation = EvaluateAndReport();
            return (ok, message + "\n" + evaluation.StatusLine + " · Report: " + evaluation.ReportHtmlPath);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return (false, message + "\nAuswertung fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Queries the search service for every card (the title, or each slot's term) and stores the
    /// hits as the card's result list, in the form the checklist and the evaluation read.
    /// </summary>
    public static async Task<(bool Ok, string Message)> RunAutoFillAsync()
    {
        var searchUrl = LoadSettings().SearchUrl;
        JsonObject manifest, data;
        try
        {
            manifest = ReadObject(MasterSearchTestEvaluationService.ExpectationsPath)
                ?? throw new FileNotFoundException("Erwartungs-Manifest fehlt.", MasterSearchTestEvaluationService.ExpectationsPath);
            data = ReadObject(DataFilePath) ?? new JsonObject();
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return (false, ex.Message);
        }

        var cards = data["cards"] as JsonObject ?? new JsonObject();
        data["cards"] = cards;
        var searches = 0;
        try
        {
            foreach (var (id, node) in manifest["cards"] as JsonObject ?? new JsonObject())
            {
                if (node is not JsonObject spec)
                    continue;
                if (cards[id] is not JsonObject card)
                {
                    card = new JsonObject();
                    cards[id] = card;
                }

                if (string.Equals(Text(spec["type"]), "multi", StringComparison.OrdinalIgnoreCase) && spec["slots"] is JsonArray slots)
                {
                    if (card["queries"] is not JsonArray queries)
                    {
                        queries = new JsonArray();
                        card["queries"] = queries;
                    }

                    for (var i = 0; i < slots.Count; i++)
                    {
                        if (i >= queries.Count)
                            queries.Add(new JsonObject());
                        if (queries[i] is not JsonObject query)
                        {
                            query = new JsonObject();
                            queries[i] = query;
                        }

                        var term = Text(query["term"]) ?? Text(slots[i]?["term"]) ?? $"Slot {i + 1}";
                        query["term"] = term;
                        query["resultList"] = await SearchAsync(searchUrl, term).ConfigureAwait(false);
                        searches++;
                    }
                }
                else
                {
                    card["resultList"] = await SearchAsync(searchUrl, Text(spec["title"]) ?? id).ConfigureAwait(false);
                    searches++;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return (false, $"Such-Dienst {searchUrl}: {ex.Message}");
        }

        data["updatedUtc"] = DateTime.UtcNow.ToString("o");
        WriteObject(DataFilePath, data);
        return (true, $"Auto-Fill: {searches} Suchen über {searchUrl} eingetragen.");
    }

    /// <summary>Moves the current data to suche-test-runs\ and starts with empty cards.</summary>
    public static Task<(bool Ok, string Message)> RunResetAsync()
    {
        try
        {
            if (File.Exists(DataFilePath))
            {
                Directory.CreateDirectory(RunsFolder);
                File.Copy(DataFilePath, Path.Combine(RunsFolder, $"suche-test-data-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json"));
            }

            WriteObject(DataFilePath, new JsonObject
            {
                ["version"] = 2,
                ["updatedUtc"] = DateTime.UtcNow.ToString("o"),
                ["cards"] = new JsonObject()
            });
            return Task.FromResult((true, ""));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult((false, "Reset: " + ex.Message));
        }
    }

    /// <summary>What the data file holds; never throws.</summary>
    public static MasterSearchTestSummary LoadSummary()
    {
        var path = DataFilePath;
        try
        {
            var data = ReadObject(path);
            if (data is null)
            {
                return new MasterSearchTestSummary
                {
                    DataPath = path,
                    StatusLine = "Noch keine Testdaten — Checkliste ausfüllen und speichern.",
                };
            }

            var cards = (data["cards"] as JsonObject ?? new JsonObject()).Select(c => c.Value).OfType<JsonObject>().ToList();
            var filled = cards.Count(c => Text(c["resultList"])?.Length > 0
                || (c["queries"] as JsonArray)?.Any(q => Text(q?["resultList"])?.Length > 0) == true);
            int Count(string verdict) => cards.Count(c => Text(c["verdict"]) == verdict);
            var (ok, warn, bad) = (Count("ok"), Count("warn"), Count("bad"));
            var updated = Text(data["updatedUtc"]);
            return new MasterSearchTestSummary
            {
                DataPath = path,
                StatusLine = $"{filled} von {cards.Count} Karten mit Treffern" + (updated is null ? "" : " · gespeichert " + updated),
                ReportText = $"{ok} ok · {warn} warn · {bad} bad · {cards.Count - ok - warn - bad} offen",
            };
        }
        catch (Exception ex)
        {
            return new MasterSearchTestSummary { DataPath = path, StatusLine = "Testdaten nicht lesbar: " + ex.Message };
        }
    }

    public static void OpenChecklistInBrowser()
    {
        MasterSearchTestHostService.EnsureServerRunningAsync().GetAwaiter().GetResult();
        Process.Start(new ProcessStartInfo { FileName = TestHtmlUrl, UseShellExecute = true });
    }

    /// <summary>
    /// Writes the documents the manifest lists as one-page PDFs into suche-test-dokumente\, the
    /// folder to scan in LorbeRo, and opens it.
    /// </summary>
    public static void SetupTestDocuments()
    {
        try
        {
            EnsureExpectations();
            Directory.CreateDirectory(DocumentsFolder);
            var manifest = ReadObject(MasterSearchTestEvaluationService.ExpectationsPath) ?? new JsonObject();
            foreach (var document in (manifest["documents"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var file = Path.GetFileName(Text(document["file"]) ?? "");
                if (file.Length > 0)
                    File.WriteAllBytes(Path.Combine(DocumentsFolder, file), BuildPdf(Text(document["text"]) ?? ""));
            }

            Process.Start(new ProcessStartInfo { FileName = DocumentsFolder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            AppDiagnostics.LogException("SUCHE-TEST", ex, "Test-Dokumente");
        }
    }

    /// <summary>Puts the shipped test plan in place when the board root has none.</summary>
    public static void EnsureExpectations()
    {
        var path = MasterSearchTestEvaluationService.ExpectationsPath;
        if (File.Exists(path))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ReadResource(Path.GetFileName(path))!);
    }

    public static byte[]? ReadResource(string name)
    {
        using var stream = typeof(MasterSearchTestService).Assembly.GetManifestResourceStream(name);
        if (stream is null)
            return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static async Task<string> SearchAsync(string searchUrl, string term)
    {
        var json = await Http.GetStringAsync($"{searchUrl}?q={Uri.EscapeDataString(term)}&limit={MaxHits}").ConfigureAwait(false);
        var hits = JsonNode.Parse(json)?["hits"] as JsonArray ?? new JsonArray();
        // The form MasterSearchTestEvaluationService parses: "#rank name | source", the path
        // indented below.
        var text = new StringBuilder($"LorbeRo-Suchtreffer „{term}“\n");
        if (hits.Count == 0)
            text.Append("(keine Treffer)\n");
        for (var i = 0; i < hits.Count; i++)
        {
            text.Append($"#{i + 1} {Text(hits[i]?["name"])} | {Text(hits[i]?["source"]) ?? "Team"}\n");
            if (Text(hits[i]?["path"]) is { Length: > 0 } hitPath)
                text.Append("   ").Append(hitPath).Append('\n');
        }

        return text.ToString().TrimEnd();
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static JsonObject? ReadObject(string path) =>
        !File.Exists(path) ? null
            : JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject ?? throw new JsonException("Kein JSON-Objekt: " + path);

    private static void WriteObject(string path, JsonObject value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, value.ToJsonString(JsonWriteOptions), Encoding.UTF8);
    }

    /// <summary>A one-page PDF with the text in Helvetica, wrapped at about 80 characters.</summary>
    private static byte[] BuildPdf(string text)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 0 && line.Length + word.Length > 80)
            {
                lines.Add(line);
                line = "";
            }
            line = line.Length == 0 ? word : line + " " + word;
        }
        lines.Add(line);

        var content = "BT /F1 12 Tf 16 TL 56 780 Td\n" + string.Concat(lines.Select(l =>
            "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n")) + "ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
