/*
 * Exercises the search checklist tooling end to end over loopback HTTP: a shared checklist server
 * that serves the page, the expectations manifest and the data file, evaluation of saved result
 * lists into verdicts and a report, the auto-fill pipeline against a local search listener, reset
 * with archiving, and the summary on missing or broken data. Before each test, the manifest and a
 * settings file naming the shared server port and a search URL are written into the board root.
 * EnsureServerRunningAsync starts the server, and later tests reuse it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalriVo.Services;

namespace GalriVo.Tests;

public class MasterSearchTestTests : TestRoot
{
    // The checklist server runs once per process, so every test's settings name the same port.
    private static readonly int ServerPort = FreePort();
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Three cards in one section. a1 and a2 are searched by their titles, and m1 is a multi card
    /// whose two slot terms are searched on their own, so a full auto-fill runs four searches.
    /// </summary>
    private const string Manifest = """
        {
          "sections": { "a": "A · Namen" },
          "cards": {
            "a1": { "section": "a", "title": "Dach", "expectTop3NameOrPath": ["Dämmung Dach"] },
            "a2": { "section": "a", "title": "Keller", "expectTop3NameOrPath": ["Keller"] },
            "m1": { "section": "a", "title": "Zwei Begriffe", "type": "multi",
                    "slots": [ { "term": "Fenster", "expectTop3NameOrPath": ["Fenster"] },
                               { "term": "Treppe", "expectTop3NameOrPath": ["Treppe Detail"] } ] }
          }
        }
        """;

    /// <summary>
    /// Each test starts with a search URL on a port that was free a moment ago and that nothing
    /// binds. Any call to the search service therefore fails unless the test points it elsewhere
    /// with UseSearchService.
    /// </summary>
    public MasterSearchTestTests() => UseSearchService("http://127.0.0.1:" + FreePort() + "/api/search");

    private void UseSearchService(string url)
    {
        Directory.CreateDirectory(Path.Combine(BoardRoot, "tools"));
        File.WriteAllText(MasterSearchTestEvaluationService.ExpectationsPath, Manifest);
        // The settings file is rewritten on every call, so a later UseSearchService call replaces
        // the URL that the constructor chose.
        File.WriteAllText(Path.Combine(BoardRoot, MasterSearchTestSettings.FileName),
            JsonSerializer.Serialize(new { port = ServerPort, searchUrl = url }));
    }

    /// <summary>
    /// Reads the data file fresh from disk on each call, so assertions see what the service wrote
    /// last.
    /// </summary>
    private static JsonObject Data() => JsonNode.Parse(File.ReadAllText(MasterSearchTestService.DataFilePath))!.AsObject();

    [Fact]
    public async Task The_server_serves_the_checklist_and_the_manifest_and_saves_the_data_file()
    {
        await MasterSearchTestHostService.EnsureServerRunningAsync();

        // The checklist page is served over HTTP and must contain the script function that applies
        // the default terms.
        var page = await Http.GetStringAsync(MasterSearchTestService.TestHtmlUrlWithRevision(2));
        Assert.Contains("function applyDefaultTerms(force)", page);
        var manifest = await Http.GetStringAsync(MasterSearchTestService.BaseUrl + "/tools/lki-suche-test-expectations.json");
        // The manifest comes back byte for byte, while other board files such as board.json are
        // answered with 404.
        Assert.Equal(Manifest, manifest);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(MasterSearchTestService.BaseUrl + "/board.json")).StatusCode);

        // A valid body is stored as sent: 204, then read back verbatim. An unparsable body is
        // refused with 400, and the file keeps the earlier content.
        var saved = """{"cards":{"a1":{"resultList":"#1 Dämmung Dach.pdf | Team"}}}""";
        var put = await Http.PutAsync(MasterSearchTestService.BaseUrl + "/suche-test-data.json", new StringContent(saved, Encoding.UTF8));
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        Assert.Equal(saved, await Http.GetStringAsync(MasterSearchTestService.BaseUrl + "/suche-test-data.json"));
        var broken = await Http.PutAsync(MasterSearchTestService.BaseUrl + "/suche-test-data.json", new StringContent("{ kaputt"));
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        Assert.Equal(saved, File.ReadAllText(MasterSearchTestService.DataFilePath));
    }

    [Fact]
    public async Task A_saved_result_list_is_evaluated_written_back_and_the_report_is_served()
    {
        await MasterSearchTestHostService.EnsureServerRunningAsync();
        // The list has a header line, ranks out of order and an indented path line under #1. The
        // top3 asserted below shows that only the ranked lines count and that they are sorted by
        // rank.
        File.WriteAllText(MasterSearchTestService.DataFilePath, """
            {"cards":{"a1":{"resultList":"LorbeRo-Suchtreffer\n#2 Notiz.txt | Team\n#1 Dämmung Dach.pdf | Archiv 2021\n   C:\\Plaene\\Dämmung Dach.pdf"}}}
            """);

        var result = MasterSearchTestService.EvaluateAndReport();

        // Only a1 holds a list, and it finds its expected Dämmung Dach in the top three. a2 and m1
        // have no list, so all three cards are evaluated and the two empty ones count as bad.
        Assert.Equal((1, 2, 3), (result.OkCount, result.BadCount, result.TotalEvaluated));
        var a1 = Data()["cards"]!["a1"]!;
        Assert.Equal(("ok", "Dämmung Dach.pdf, Notiz.txt"), (a1["verdict"]!.GetValue<string>(), a1["top3"]!.GetValue<string>()));
        Assert.Equal("1 ok · 0 warn · 2 bad · 0 offen", MasterSearchTestService.LoadSummary().ReportText);
        var report = await Http.GetStringAsync(MasterSearchTestService.AuswertungHtmlUrlWithRevision(3));
        // The report is HTML, so it is decoded before searching for the path that was listed under
        // #1.
        Assert.Contains("C:\\Plaene\\Dämmung Dach.pdf", WebUtility.HtmlDecode(report));
    }

    [Fact]
    public async Task The_pipeline_fills_every_card_from_the_search_service_and_evaluates_it()
    {
        var documents = new[] { "Dämmung Dach.pdf", "Fenster Angebot.pdf", "Treppe Detail.pdf", "Dach Foto.jpg" };
        var searchUrl = "http://127.0.0.1:" + FreePort() + "/api/search";
        using var search = new HttpListener();
        search.Prefixes.Add(searchUrl + "/");
        search.Start();
        // Answers each request with the documents whose names contain the q term, ignoring case,
        // until the listener stops. A missing q becomes "", which every name contains.
        _ = Task.Run(async () =>
        {
            // Stand-in for the search service: every document whose name holds the term.
            while (search.IsListening)
            {
                var context = await search.GetContextAsync();
                var term = context.Request.QueryString["q"] ?? "";
                var hits = documents.Where(d => d.Contains(term, StringComparison.OrdinalIgnoreCase))
                    .Select(d => new { name = d, path = @"C:\Test\" + d, source = "Team" });
                var body = JsonSerializer.SerializeToUtf8Bytes(new { hits });
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        UseSearchService(searchUrl);

        var (ok, message) = await MasterSearchTestService.RunFullPipelineAsync();

        Assert.True(ok, message);
        // The four searches are Dach, Keller, Fenster and Treppe. a1 finds Dämmung Dach.pdf and
        // both m1 slots find their file, but a2 finds nothing, which gives 2 ok and 1 bad of 3
        // cards.
        Assert.Equal("Auto-Fill: 4 Suchen über " + searchUrl + " eingetragen.", message.Split('\n')[0]);
        Assert.StartsWith("Auswertung: 2 ok · 0 warn · 1 bad · 3 Karten", message.Split('\n')[1]);
        var cards = Data()["cards"]!;
        // Hits keep the listener's order, Dämmung Dach.pdf before Dach Foto.jpg, each with its
        // source and its path indented below.
        Assert.Equal("LorbeRo-Suchtreffer „Dach“\n#1 Dämmung Dach.pdf | Team\n   C:\\Test\\Dämmung Dach.pdf\n#2 Dach Foto.jpg | Team\n   C:\\Test\\Dach Foto.jpg",
            cards["a1"]!["resultList"]!.GetValue<string>());
        Assert.Equal("LorbeRo-Suchtreffer „Keller“\n(keine Treffer)", cards["a2"]!["resultList"]!.GetValue<string>());
        // A multi card stores one query per slot, in slot order.
        Assert.Equal(["Fenster", "Treppe"], cards["m1"]!["queries"]!.AsArray().Select(q => q!["term"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Auto_fill_without_the_search_service_fails_and_leaves_the_data_alone()
    {
        File.WriteAllText(MasterSearchTestService.DataFilePath, """{"cards":{"a1":{"resultList":"von Hand"}}}""");

        // The constructor's search URL has nothing listening, so auto-fill fails and the
        // hand-entered list stays.
        var (ok, message) = await MasterSearchTestService.RunAutoFillAsync();

        Assert.False(ok);
        Assert.StartsWith("Such-Dienst http://127.0.0.1:", message);
        Assert.Equal("von Hand", Data()["cards"]!["a1"]!["resultList"]!.GetValue<string>());
    }

    [Fact]
    public async Task Reset_archives_the_data_and_starts_with_empty_cards()
    {
        var old = """{"cards":{"a1":{"resultList":"#1 Dämmung Dach.pdf","note":"prüfen"}}}""";
        File.WriteAllText(MasterSearchTestService.DataFilePath, old);

        var (ok, _) = await MasterSearchTestService.RunResetAsync();

        Assert.True(ok);
        // The previous data file is archived verbatim as the only file in RunsFolder, and the new
        // data holds an empty cards object.
        Assert.Equal(old, File.ReadAllText(Assert.Single(Directory.GetFiles(MasterSearchTestService.RunsFolder))));
        Assert.Empty(Data()["cards"]!.AsObject());
        Assert.StartsWith("0 von 0 Karten mit Treffern", MasterSearchTestService.LoadSummary().StatusLine);
    }

    [Fact]
    public void The_summary_of_missing_or_unreadable_data_does_not_throw()
    {
        // With no data file yet, the summary reports the path and a hint instead of throwing.
        var missing = MasterSearchTestService.LoadSummary();
        Assert.Equal((MasterSearchTestService.DataFilePath, "Noch keine Testdaten — Checkliste ausfüllen und speichern."),
            (missing.DataPath, missing.StatusLine));

        // The JSON starts validly but is cut off, and the summary turns the parse error into a
        // status line.
        File.WriteAllText(MasterSearchTestService.DataFilePath, """{"cards":{"a1":{"verdict":1}}, "updatedUtc": [""");
        Assert.StartsWith("Testdaten nicht lesbar: ", MasterSearchTestService.LoadSummary().StatusLine);
    }
}
