/*
 * Scores recorded search results against an expectations manifest, can write the verdicts back
 * into the recorded test data, and renders an HTML report. EvaluateAndSave loads both JSON files
 * and walks the cards listed in the manifest. EvaluateCard turns each card into one or more slots,
 * and EvaluateSlot parses each slot's result text with ParseResultList and checks it against the
 * reject and expect rules. AggregateVerdict then merges the slot verdicts. When verdicts are
 * written back, the data tree is changed in memory and saved before the report is built, so the
 * report's timestamp matches the saved file. Verdicts are plain strings: "ok", "warn", "bad", or
 * empty for open.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalriVo.Services;

/// <summary>
/// Wertet aufgezeichnete Suchtests automatisch gegen das Erwartungs-Manifest aus
/// und erzeugt einen HTML-Auswertungsbericht.
/// </summary>
public static class MasterSearchTestEvaluationService
{
    /// <summary>
    /// Indented output keeps the rewritten test data file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Matches a hit line such as "#3 Name | Team …": group 1 holds the rank digits and group 2
    /// holds the rest of the line.
    /// </summary>
    private static readonly Regex HitLineRegex = new(
        @"^#(\d+)\s+(.+)$",
        RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// Accepts a line with two or more leading whitespace characters; ParseResultList also requires
    /// three leading spaces before it takes the line as a path.
    /// </summary>
    private static readonly Regex PathLineRegex = new(
        @"^\s{2,}(.+)$",
        RegexOptions.Compiled | RegexOptions.Multiline);

    public static string ExpectationsPath =>
        Path.Combine(BoardStore.BoardRoot, "tools", "lki-suche-test-expectations.json");

    public static string ReportHtmlPath =>
        Path.Combine(BoardStore.BoardRoot, "suche-test-auswertung.html");

    /// <summary>
    /// Throws FileNotFoundException when either input file is missing. With writeVerdictsToData
    /// false, the data file is left untouched, but the HTML report is still overwritten.
    /// </summary>
    public static MasterSearchTestEvaluationResult EvaluateAndSave(bool writeVerdictsToData = true)
    {
        var dataPath = MasterSearchTestService.DataFilePath;
        if (!File.Exists(dataPath))
            throw new FileNotFoundException("Testdaten fehlen — zuerst Suchen ausführen.", dataPath);
        if (!File.Exists(ExpectationsPath))
            throw new FileNotFoundException("Erwartungs-Manifest fehlt.", ExpectationsPath);

        // Both files must hold a JSON object at the root; AsObject fails on any other root value.
        var manifest = JsonNode.Parse(File.ReadAllText(ExpectationsPath, Encoding.UTF8))!.AsObject();
        var dataRoot = JsonNode.Parse(File.ReadAllText(dataPath, Encoding.UTF8))!.AsObject();
        // The cards object is assigned back so that one created here becomes part of dataRoot and
        // any card entries added below are saved with the file.
        var cardsData = dataRoot["cards"] as JsonObject ?? new JsonObject();
        dataRoot["cards"] = cardsData;
        var sections = manifest["sections"] as JsonObject ?? new JsonObject();
        var manifestCards = manifest["cards"] as JsonObject ?? new JsonObject();

        var evals = new List<CardEval>();
        // Only cards listed in the manifest are evaluated. Data cards missing from the manifest
        // are neither reported nor changed, and manifest entries that are not objects are skipped.
        foreach (var cardPair in manifestCards)
        {
            var id = cardPair.Key;
            if (cardPair.Value is not JsonObject spec)
                continue;
            // A card with no recorded data gets an empty object, which evaluates as "Keine
            // Treffer" and therefore "bad".
            if (cardsData[id] is not JsonObject cardData)
            {
                cardData = new JsonObject();
                if (!cardsData.ContainsKey(id))
                    cardsData[id] = cardData;
            }

            var eval = EvaluateCard(id, spec, cardData);
            evals.Add(eval);

            if (writeVerdictsToData)
                ApplyEvaluationToCard(cardData, eval);
        }

        if (writeVerdictsToData)
        {
            // The version and timestamp are stamped only when the file is rewritten; the "o"
            // format gives a round-trip ISO 8601 string.
            dataRoot["version"] = 2;
            dataRoot["updatedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            File.WriteAllText(dataPath, dataRoot.ToJsonString(JsonWriteOptions), Encoding.UTF8);
        }

        // When nothing was written, the report shows the timestamp already in the data file; if
        // there is none, BuildHtmlReport uses the current time.
        var html = BuildHtmlReport(evals, sections, dataRoot["updatedUtc"]?.GetValue<string>());
        File.WriteAllText(ReportHtmlPath, html, Encoding.UTF8);

        var ok = evals.Count(e => e.Verdict == "ok");
        var warn = evals.Count(e => e.Verdict == "warn");
        var bad = evals.Count(e => e.Verdict == "bad");
        // Open cards are those with an empty verdict, for example a multi card whose slots array
        // is empty, which gives AggregateVerdict no verdicts.
        var open = evals.Count(e => string.IsNullOrEmpty(e.Verdict));

        return new MasterSearchTestEvaluationResult
        {
            TotalEvaluated = evals.Count,
            OkCount = ok,
            WarnCount = warn,
            BadCount = bad,
            OpenCount = open,
            ReportHtmlPath = ReportHtmlPath,
            StatusLine = $"Auswertung: {ok} ok · {warn} warn · {bad} bad · {evals.Count} Karten"
        };
    }

    /// <summary>
    /// Merges one card's evaluation into its data object, overwriting verdict and problems. done is
    /// true exactly when a verdict was reached.
    /// </summary>
    private static void ApplyEvaluationToCard(JsonObject card, CardEval eval)
    {
        card["verdict"] = eval.Verdict;
        card["problems"] = eval.ProblemsSummary;
        card["done"] = !string.IsNullOrEmpty(eval.Verdict);

        // For single-slot cards, top3 is only written when it is non-empty, so an earlier value
        // survives a run without usable hits.
        if (eval.Slots.Count == 1)
        {
            var top3 = eval.Slots[0].Top3Text;
            if (!string.IsNullOrEmpty(top3))
                card["top3"] = top3;
        }

        // Cards with zero or one slot do not touch the queries array.
        if (eval.Slots.Count <= 1)
            return;

        if (card["queries"] is not JsonArray queriesArr)
        {
            queriesArr = new JsonArray();
            card["queries"] = queriesArr;
        }

        for (var i = 0; i < eval.Slots.Count; i++)
        {
            var slot = eval.Slots[i];
            JsonObject? slotObj;
            // Slot i is merged into queries[i] in place, which keeps recorded fields such as
            // resultList. Missing entries are appended.
            if (i < queriesArr.Count && queriesArr[i] is JsonObject existing)
                slotObj = existing;
            else
            {
                slotObj = new JsonObject();
                queriesArr.Add(slotObj);
            }

            // ??= keeps the recorded term and fills in the slot term only when none is stored.
            slotObj["term"] ??= slot.Term;
            slotObj["verdict"] = slot.Verdict;
            slotObj["problems"] = slot.Problems;
            if (!string.IsNullOrWhiteSpace(slot.Top3Text))
                slotObj["top3"] = slot.Top3Text;
        }
    }

    /// <summary>
    /// Missing manifest fields fall back: section to "?", title to the card id, and type to
    /// "single".
    /// </summary>
    private static CardEval EvaluateCard(string id, JsonObject spec, JsonObject cardData)
    {
        var section = spec["section"]?.GetValue<string>() ?? "?";
        var title = spec["title"]?.GetValue<string>() ?? id;
        var tags = (spec["tags"] as JsonArray)?
            .Select(t => t?.GetValue<string>() ?? "")
            .Where(t => t.Length > 0)
            .ToList() ?? new List<string>();

        var type = spec["type"]?.GetValue<string>() ?? "single";
        var slots = new List<SlotEval>();

        // Multi mode requires type "multi" (case-insensitive) and a slots array. A multi card
        // without a slots array is evaluated as a single card, using the whole spec as its rules.
        if (string.Equals(type, "multi", StringComparison.OrdinalIgnoreCase)
            && spec["slots"] is JsonArray slotSpecs)
        {
            var dataQueries = cardData["queries"] as JsonArray;
            for (var i = 0; i < slotSpecs.Count; i++)
            {
                var slotSpec = slotSpecs[i] as JsonObject ?? new JsonObject();
                // The term comes from the manifest slot, then "Slot n" (1-based). A term recorded
                // in the data at the same index takes precedence.
                var term = slotSpec["term"]?.GetValue<string>() ?? $"Slot {i + 1}";
                var resultList = "";
                if (dataQueries != null && i < dataQueries.Count && dataQueries[i] is JsonObject dq)
                {
                    term = dq["term"]?.GetValue<string>() ?? term;
                    resultList = dq["resultList"]?.GetValue<string>() ?? "";
                }

                slots.Add(EvaluateSlot(term, resultList, slotSpec));
            }
        }
        else
        {
            var resultList = cardData["resultList"]?.GetValue<string>() ?? "";
            // Single cards use the title as the term and the card spec itself as the rule set.
            slots.Add(EvaluateSlot(title, resultList, spec));
        }

        var verdict = AggregateVerdict(slots.Select(s => s.Verdict));
        // Slot problems are joined with " | ", while issues within one slot use "; ".
        var problems = string.Join(" | ", slots.Where(s => !string.IsNullOrWhiteSpace(s.Problems))
            .Select(s => s.Problems));

        return new CardEval(id, section, title, tags, verdict, problems, slots);
    }

    private static SlotEval EvaluateSlot(string term, string resultList, JsonObject spec)
    {
        var hits = ParseResultList(resultList);
        // Top-3 text uses the first three hits after sorting by rank. Hits with empty names are
        // dropped rather than replaced, so fewer than three names may appear.
        var top3Names = hits.Take(3).Select(h => h.Name).Where(n => n.Length > 0).ToList();
        var top3Text = string.Join(", ", top3Names);

        // With no hits, the slot is "bad" at once and no other rule is checked.
        if (hits.Count == 0)
            return new SlotEval(term, "bad", "Keine Treffer", top3Text, hits);

        var expectTop3 = ReadStringArray(spec["expectTop3NameOrPath"]);
        var expectPath = ReadStringArray(spec["expectPathContains"]);
        var rejectTop1 = ReadStringArray(spec["rejectTop1"]);
        var rejectTop3 = ReadStringArray(spec["rejectTop3"]);
        var expectSource = spec["expectSource"]?.GetValue<string>();
        var note = spec["note"]?.GetValue<string>();

        var issues = new List<string>();

        if (rejectTop1.Count > 0 && hits.Count > 0 && MatchesAny(hits[0], rejectTop1))
            issues.Add("Platz 1 unerwünscht: " + hits[0].Name);

        if (rejectTop3.Count > 0)
        {
            // Only the first rejected hit among the top three is reported.
            var bad = hits.Take(3).FirstOrDefault(h => MatchesAny(h, rejectTop3));
            if (bad != null)
                issues.Add("Unerwünscht in Top 3: " + bad.Name);
        }

        // The rank-1 hit's parsed source must contain expectSource, compared case-insensitively.
        if (!string.IsNullOrWhiteSpace(expectSource) && hits.Count > 0)
        {
            var first = hits[0];
            if (!first.Source.Contains(expectSource, StringComparison.OrdinalIgnoreCase))
                issues.Add($"Platz 1 Quelle ist {first.Source}, erwartet {expectSource}");
        }

        // targetRank is the 1-based position in the sorted hit list, not the parsed #number, of
        // the first hit that matches both expect lists; an empty list counts as matched. Example:
        // only the fourth hit matches, so targetRank is 4, the issue "Ziel erst Platz 4" is added,
        // and the verdict is "warn". The whole list is searched; Math.Min(10, …) only shapes the
        // message.
        int? targetRank = null;
        if (expectPath.Count > 0 || expectTop3.Count > 0)
        {
            for (var r = 0; r < hits.Count; r++)
            {
                var hit = hits[r];
                var pathOk = expectPath.Count == 0 || MatchesAny(hit, expectPath);
                var top3Ok = expectTop3.Count == 0 || MatchesAny(hit, expectTop3);
                if (!pathOk || !top3Ok)
                    continue;
                targetRank = r + 1;
                break;
            }

            if (targetRank == null)
                issues.Add($"Zieldokument nicht in Top {Math.Min(10, hits.Count)}");
            else if (targetRank.Value > 3)
                issues.Add($"Ziel erst Platz {targetRank}");
        }
        else if (rejectTop3.Count > 0 && issues.Count == 0)
        {
            targetRank = 1;
        }

        // A manifest note is always added as an issue, so any card with a note scores at least
        // "warn".
        if (!string.IsNullOrWhiteSpace(note))
            issues.Add(note);

        string verdict;
        // Issue texts decide severity. Anything starting with "Keine" (a note too) or containing
        // "Platz 1 unerwünscht" makes the slot "bad". Other issues, such as a missing target or a
        // wrong source, make it "warn".
        if (issues.Any(p => p.StartsWith("Keine", StringComparison.OrdinalIgnoreCase)
                            || p.Contains("Platz 1 unerwünscht")))
            verdict = "bad";
        else if (issues.Count > 0)
            verdict = "warn";
        else if (targetRank is > 1)
            verdict = "warn";
        else
            verdict = "ok";

        if (hits.Count == 0)
            verdict = "bad";

        return new SlotEval(term, verdict, string.Join("; ", issues), top3Text, hits);
    }

    /// <summary>
    /// The worst verdict wins: bad beats warn, which beats ok. An empty list, or unknown values
    /// without bad or warn, give "" (open).
    /// </summary>
    private static string AggregateVerdict(IEnumerable<string> verdicts)
    {
        var list = verdicts.ToList();
        if (list.Count == 0)
            return "";
        if (list.Any(v => v == "bad"))
            return "bad";
        if (list.Any(v => v == "warn"))
            return "warn";
        if (list.All(v => v == "ok"))
            return "ok";
        return "";
    }

    /// <summary>
    /// A non-array node gives an empty list; null and empty entries are dropped.
    /// </summary>
    private static List<string> ReadStringArray(JsonNode? node)
    {
        if (node is not JsonArray arr)
            return new List<string>();
        return arr.Select(x => x?.GetValue<string>() ?? "")
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Each pattern is a case-insensitive substring test against the name, path or full display
    /// line. An empty pattern list never matches.
    /// </summary>
    private static bool MatchesAny(SearchHitParsed hit, IReadOnlyList<string> patterns)
    {
        foreach (var pat in patterns)
        {
            if (hit.Name.Contains(pat, StringComparison.OrdinalIgnoreCase)
                || hit.Path.Contains(pat, StringComparison.OrdinalIgnoreCase)
                || hit.DisplayLine.Contains(pat, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Parses the plain-text result dump into hits. A line "#n text" starts a hit, and a following
    /// line indented by at least three spaces sets its path; the last such line wins. Lines before
    /// the first hit and lines matching neither pattern are ignored. A rank too large for int makes
    /// int.Parse throw.
    /// </summary>
    private static List<SearchHitParsed> ParseResultList(string text)
    {
        var hits = new List<SearchHitParsed>();
        if (string.IsNullOrWhiteSpace(text))
            return hits;

        // Normalising CRLF first keeps '\r' out of names and paths.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        SearchHitParsed? current = null;

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // Header and "(keine Treffer" lines could otherwise be misread, so they are skipped
            // first.
            if (line.StartsWith("LorbeRo-Suchtreffer", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("(keine Treffer", StringComparison.OrdinalIgnoreCase))
                continue;

            var hitMatch = HitLineRegex.Match(line);
            if (hitMatch.Success)
            {
                if (current != null)
                    hits.Add(current);

                var displayLine = hitMatch.Groups[2].Value.Trim();
                var source = "Team";
                // Example: "Plan.pdf | Team 0.8" gives name "Plan.pdf" and source "Team". Without
                // " | " (or with it at position 0), the whole line is the name and the source
                // stays "Team".
                var pipeIdx = displayLine.IndexOf(" | ", StringComparison.Ordinal);
                if (pipeIdx > 0)
                {
                    var afterPipe = displayLine[(pipeIdx + 3)..];
                    var spaceIdx = afterPipe.IndexOf(' ');
                    source = spaceIdx > 0 ? afterPipe[..spaceIdx] : afterPipe;
                }

                var name = pipeIdx > 0 ? displayLine[..pipeIdx] : displayLine;
                current = new SearchHitParsed(
                    int.Parse(hitMatch.Groups[1].Value, CultureInfo.InvariantCulture),
                    name,
                    "",
                    displayLine,
                    source);
                continue;
            }

            if (current != null)
            {
                var pathMatch = PathLineRegex.Match(line);
                // The three-space check is stricter than PathLineRegex alone, which would accept
                // two spaces.
                if (pathMatch.Success && line.StartsWith("   ", StringComparison.Ordinal))
                    current = current with { Path = line.Trim() };
            }
        }

        if (current != null)
            hits.Add(current);

        // The sort is stable, so duplicate ranks keep their input order; evaluation positions come
        // from this order.
        return hits.OrderBy(h => h.Rank).ToList();
    }

    private static string BuildHtmlReport(
        IReadOnlyList<CardEval> evals,
        JsonObject sections,
        string? updatedUtc)
    {
        var ok = evals.Count(e => e.Verdict == "ok");
        var warn = evals.Count(e => e.Verdict == "warn");
        var bad = evals.Count(e => e.Verdict == "bad");
        var total = evals.Count;
        // The score is the ok share rounded with Math.Round's default banker's rounding: 7 of 12
        // gives 58.3, which becomes 58%, and 1 of 8 gives 12.5, which becomes 12%.
        var score = total > 0 ? (int)Math.Round(100.0 * ok / total) : 0;
        // A stored ISO timestamp becomes "date time UTC" by replacing 'T' and trimming 'Z'.
        // Without one, the current UTC time is shown in the "u" format.
        var generated = string.IsNullOrWhiteSpace(updatedUtc)
            ? DateTime.UtcNow.ToString("u")
            : updatedUtc.Replace('T', ' ').TrimEnd('Z') + " UTC";

        var sb = new StringBuilder();
        sb.Append(HtmlHead());
        sb.Append("<div class=\"wrap\">");
        sb.Append("<header><h1>Master-Testplan — <span>Auswertung</span></h1>");
        sb.Append($"<p class=\"meta\">Stand: {Esc(generated)} · {total} Such-Karten · automatisch bewertet</p></header>");
        sb.Append("<div class=\"intro\"><strong>Legende:</strong> ");
        sb.Append("<span class=\"pill ok\">✓ ok</span> Ziel in Top 3 · ");
        sb.Append("<span class=\"pill warn\">~ warn</span> Ziel später oder Nebentreffer · ");
        sb.Append("<span class=\"pill bad\">✗ bad</span> kein Ziel / falscher Top-Treffer</div>");
        sb.Append($"<p class=\"progress-text\">{ok} ok · {warn} warn · {bad} bad</p>");
        sb.Append($"<div class=\"progress-bar\"><div class=\"progress-fill\" style=\"width:{score}%\"></div></div>");
        sb.Append("<div class=\"stats\">");
        sb.Append(StatBox("ok", ok, "OK"));
        sb.Append(StatBox("warn", warn, "Grenzwertig"));
        sb.Append(StatBox("bad", bad, "Falsch"));
        sb.Append("</div>");

        // Sections are ordered by key and cards by id, both case-insensitively. The heading comes
        // from the manifest's sections map, or else from the raw key.
        var bySection = evals.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var section in bySection)
        {
            var heading = sections[section.Key]?.GetValue<string>() ?? section.Key;
            sb.Append("<section><div class=\"section-head\">")
                .Append(Esc(heading)).Append("</div>");

            foreach (var card in section.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase))
            {
                // An open card gets the class "verdict-", which has no border rule in the
                // stylesheet.
                sb.Append($"<article class=\"card verdict-{Esc(card.Verdict)}\">");
                sb.Append("<div class=\"card-main\">");
                sb.Append($"<div class=\"card-id\">{Esc(card.Id)}</div>");
                sb.Append($"<div class=\"query\">{Esc(card.Title)}</div>");
                sb.Append("<div class=\"tags\">");
                foreach (var tag in card.Tags)
                    sb.Append($"<span class=\"tag tag-{Esc(tag)}\">{Esc(TagLabel(tag))}</span>");
                sb.Append("</div>");
                sb.Append("<div class=\"verdict-row\">");
                sb.Append($"<span class=\"pill {Esc(card.Verdict)}\">{VerdictLabel(card.Verdict)}</span>");
                if (!string.IsNullOrWhiteSpace(card.ProblemsSummary))
                    sb.Append($"<span class=\"problems\">{Esc(card.ProblemsSummary)}</span>");
                sb.Append("</div>");

                // A single-slot card lists up to five hits. Other cards, including ones with zero
                // slots, get the grid with up to three hits per slot.
                if (card.Slots.Count == 1)
                    RenderHits(sb, card.Slots[0].Hits.Take(5));
                else
                {
                    sb.Append("<div class=\"query-grid\">");
                    foreach (var slot in card.Slots)
                    {
                        sb.Append("<div class=\"query-slot\">");
                        sb.Append("<div class=\"slot-head\">");
                        sb.Append($"<span class=\"field-label\">{Esc(slot.Term)}</span>");
                        sb.Append($"<span class=\"pill small {Esc(slot.Verdict)}\">{VerdictLabel(slot.Verdict)}</span>");
                        sb.Append("</div>");
                        if (!string.IsNullOrWhiteSpace(slot.Top3Text))
                            sb.Append($"<div class=\"top3\">Top: {Esc(slot.Top3Text)}</div>");
                        if (!string.IsNullOrWhiteSpace(slot.Problems))
                            sb.Append($"<div class=\"slot-problems\">{Esc(slot.Problems)}</div>");
                        RenderHits(sb, slot.Hits.Take(3));
                        sb.Append("</div>");
                    }

                    sb.Append("</div>");
                }

                sb.Append("</div></article>");
            }

            sb.Append("</section>");
        }

        // With ?embed=1 in the URL, the script adds the embed class, which switches the CSS to
        // full width and tighter padding.
        sb.Append("</div></body><script>if(new URLSearchParams(location.search).get('embed')==='1')document.documentElement.classList.add('embed');</script></html>");
        return sb.ToString();
    }

    private static void RenderHits(StringBuilder sb, IEnumerable<SearchHitParsed> hits)
    {
        sb.Append("<ol class=\"hits\">");
        foreach (var h in hits)
        {
            sb.Append($"<li><span class=\"hit-name\">{Esc(h.Name)}</span>");
            sb.Append($" <span class=\"hit-src\">{Esc(h.Source)}</span>");
            if (!string.IsNullOrWhiteSpace(h.Path))
                sb.Append($"<div class=\"hit-path\">{Esc(h.Path)}</div>");
            sb.Append("</li>");
        }

        sb.Append("</ol>");
    }

    private static string StatBox(string kind, int count, string label) =>
        $"<div class=\"stat stat-{Esc(kind)}\"><div class=\"stat-n\">{count}</div><div class=\"stat-l\">{Esc(label)}</div></div>";

    /// <summary>
    /// Any value other than the three verdicts, including an empty string, is shown as open.
    /// </summary>
    private static string VerdictLabel(string v) => v switch
    {
        "ok" => "✓ ok",
        "warn" => "~ warn",
        "bad" => "✗ bad",
        _ => "— offen"
    };

    /// <summary>
    /// Unknown tags are shown as they are. The raw tag also forms the "tag-…" CSS class, so only
    /// the listed tags get colours.
    /// </summary>
    private static string TagLabel(string tag) => tag switch
    {
        "lex" => "Lexikalisch",
        "sem" => "Semantik",
        "syn" => "Synonym",
        "ocr" => "OCR",
        "cad" => "CAD/BIM",
        "fuz" => "Fuzzy",
        "ext" => "Slider/Ext",
        "arch" => "Architektur",
        "ot" => "Mehrdeutig",
        _ => tag
    };

    /// <summary>
    /// HTML-encodes every dynamic value; null and empty give "".
    /// </summary>
    private static string Esc(string? s) =>
        string.IsNullOrEmpty(s) ? "" : WebUtility.HtmlEncode(s);

    /// <summary>
    /// The stylesheet's class names must match those emitted by BuildHtmlReport, RenderHits and
    /// StatBox.
    /// </summary>
    private static string HtmlHead() =>
        """
        <!DOCTYPE html>
        <html lang="de">
        <head>
        <meta charset="UTF-8" />
        <meta name="viewport" content="width=device-width, initial-scale=1" />
        <title>LorbeRo — Suche-Test Auswertung</title>
        <style>
        :root {
          --bg:#0b1020; --surface:#141c2e; --surface2:#1a2540; --border:#2a3a5c;
          --text:#eef3fa; --muted:#8fa3be; --brand:#3b82f6;
          --ok:#22c55e; --warn:#f59e0b; --bad:#ef4444; --radius:10px;
        }
        *{box-sizing:border-box;margin:0;padding:0}
        body{font-family:"Segoe UI",system-ui,sans-serif;background:var(--bg);
          background-image:radial-gradient(ellipse 70% 40% at 30% 0%,rgba(59,130,246,.14),transparent);
          color:var(--text);line-height:1.55;padding:1.5rem 1rem 3rem}
        .wrap{max-width:1100px;margin:0 auto}
        html.embed .wrap{max-width:none;width:100%;margin:0}
        html.embed body{padding:.65rem .85rem 1.25rem}
        h1{font-size:1.45rem;font-weight:700} h1 span{color:var(--brand)}
        .meta{color:var(--muted);font-size:.85rem;margin-top:.35rem}
        .intro{background:var(--surface);border:1px solid var(--border);border-left:4px solid var(--brand);
          border-radius:var(--radius);padding:1rem;margin-bottom:1rem;font-size:.88rem}
        .progress-text{font-size:.8rem;color:var(--muted);margin:.5rem 0 .35rem}
        .progress-bar{background:var(--surface);border:1px solid var(--border);border-radius:999px;height:10px;overflow:hidden;margin-bottom:1rem}
        .progress-fill{height:100%;background:linear-gradient(90deg,var(--brand),var(--ok))}
        .stats{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:.65rem;margin-bottom:1.25rem}
        .stat{background:var(--surface);border:1px solid var(--border);border-radius:var(--radius);padding:.85rem;text-align:center}
        .stat-ok{border-color:rgba(34,197,94,.35)} .stat-warn{border-color:rgba(245,158,11,.35)} .stat-bad{border-color:rgba(239,68,68,.35)}
        .stat-n{font-size:1.8rem;font-weight:700} .stat-ok .stat-n{color:var(--ok)} .stat-warn .stat-n{color:var(--warn)} .stat-bad .stat-n{color:var(--bad)}
        .stat-l{font-size:.72rem;color:var(--muted);text-transform:uppercase;letter-spacing:.05em}
        section{margin-bottom:2rem}
        .section-head{font-size:.75rem;font-weight:600;text-transform:uppercase;letter-spacing:.07em;color:var(--muted);margin-bottom:.65rem;padding-bottom:.35rem;border-bottom:1px solid var(--border)}
        .card{background:var(--surface);border:1px solid var(--border);border-radius:var(--radius);padding:.9rem 1rem;margin-bottom:.6rem}
        .card.verdict-ok{border-left:3px solid var(--ok)} .card.verdict-warn{border-left:3px solid var(--warn)} .card.verdict-bad{border-left:3px solid var(--bad)}
        .card-id{font-size:.68rem;color:var(--muted);font-weight:700;text-transform:uppercase;letter-spacing:.06em}
        .query{font-size:1rem;font-weight:600;font-family:ui-monospace,Consolas,monospace;color:#93c5fd;margin:.15rem 0 .35rem}
        .tags{display:flex;flex-wrap:wrap;gap:.35rem;margin-bottom:.45rem}
        .tag{font-size:.65rem;font-weight:600;text-transform:uppercase;padding:.15rem .45rem;border-radius:4px}
        .tag-lex{background:rgba(59,130,246,.2);color:#93c5fd}.tag-sem{background:rgba(168,85,247,.2);color:#d8b4fe}
        .tag-syn{background:rgba(139,92,246,.2);color:#c4b5fd}.tag-ocr{background:rgba(249,115,22,.2);color:#fdba74}
        .tag-cad{background:rgba(20,184,166,.2);color:#5eead4}.tag-fuz{background:rgba(236,72,153,.2);color:#f9a8d4}
        .tag-ext{background:rgba(100,116,139,.25);color:#94a3b8}.tag-arch{background:rgba(244,63,94,.2);color:#fda4af}.tag-ot{background:rgba(6,182,212,.2);color:#67e8f9}
        .pill{display:inline-block;font-size:.72rem;font-weight:700;padding:.2rem .55rem;border-radius:999px;margin-right:.35rem}
        .pill.ok{background:rgba(34,197,94,.15);color:#86efac;border:1px solid rgba(34,197,94,.35)}
        .pill.warn{background:rgba(245,158,11,.15);color:#fcd34d;border:1px solid rgba(245,158,11,.35)}
        .pill.bad{background:rgba(239,68,68,.15);color:#fca5a5;border:1px solid rgba(239,68,68,.35)}
        .pill.small{font-size:.62rem;padding:.12rem .4rem}
        .verdict-row{margin:.35rem 0 .55rem;display:flex;flex-wrap:wrap;gap:.35rem;align-items:center}
        .problems{font-size:.78rem;color:#fcd34d}
        .query-grid{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:.65rem}
        @media(max-width:900px){.query-grid{grid-template-columns:1fr}.stats{grid-template-columns:1fr}}
        .query-slot{background:rgba(15,23,42,.35);border:1px solid var(--border);border-radius:8px;padding:.55rem .6rem}
        .slot-head{display:flex;justify-content:space-between;gap:.35rem;align-items:center;margin-bottom:.35rem}
        .field-label{font-size:.68rem;font-weight:700;text-transform:uppercase;color:var(--muted)}
        .top3{font-size:.75rem;color:#cbd5e1;margin-bottom:.25rem}
        .slot-problems{font-size:.72rem;color:#fcd34d;margin-bottom:.25rem}
        .hits{margin:.25rem 0 0 1rem;font-size:.74rem;color:#cbd5e1}
        .hit-name{font-weight:600;color:var(--text)} .hit-src{color:var(--muted);font-size:.68rem}
        .hit-path{color:#64748b;font-size:.68rem;word-break:break-all;margin-top:.1rem}
        </style>
        </head>
        <body>
        """;

    /// <summary>
    /// Path starts empty and is only set later through a "with" copy when an indented path line
    /// follows.
    /// </summary>
    private sealed record SearchHitParsed(int Rank, string Name, string Path, string DisplayLine, string Source);

    /// <summary>
    /// One evaluated search query, holding its verdict, its issues joined with "; " and the parsed
    /// hits used for rendering.
    /// </summary>
    private sealed record SlotEval(
        string Term,
        string Verdict,
        string Problems,
        string Top3Text,
        IReadOnlyList<SearchHitParsed> Hits);

    /// <summary>
    /// Card-level result whose Verdict and ProblemsSummary are aggregated from Slots.
    /// </summary>
    private sealed record CardEval(
        string Id,
        string Section,
        string Title,
        IReadOnlyList<string> Tags,
        string Verdict,
        string ProblemsSummary,
        IReadOnlyList<SlotEval> Slots);
}
