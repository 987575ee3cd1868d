/*
 * Stateless helpers for the inbox. They filter Authentication-Results headers down to a trusted
 * server, classify and sort mail headers, split them by verdict and merge recent and archived
 * lists. They also turn HTML into short plain text and format list entries. Classification always
 * goes through MailClassifier.Classify with the given settings, and lists come back ordered newest
 * first by Date. BuildPreviewNeedSelector decides which messages get a preview fetched, and
 * MapGmailCategoryUidsToHints turns per-category UID sets into per-message hint lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using GalriVo.Models;

namespace GalriVo.Services;

public static class MailInboxLogic
{
    /// <summary>Liefert die Zeile mit der höchsten Priorität (erste Position im Header), deren authserv-id in der Vertrauensliste steht.</summary>
    public static string? SelectTopTrustedAuthenticationResultsLine(
        IEnumerable<string> authenticationResultsLines,
        IReadOnlySet<string>? trustedAuthServIds)
    {
        // With no trusted ids no line can qualify, so BuildHeadersWithFilteredAuth drops the
        // header entirely.
        if (trustedAuthServIds is null || trustedAuthServIds.Count == 0)
            return null;

        // Lines are checked in input order and the first match wins. Within a line any trusted
        // entry may match, compared case-insensitively after trimming.
        foreach (var line in authenticationResultsLines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // A line like mx1 1; spf=pass yields mx1, and lines without an id are ignored.
            var authservId = ExtractAuthServId(line);
            if (authservId.Length == 0)
                continue;
            foreach (var trusted in trustedAuthServIds)
            {
                if (string.IsNullOrWhiteSpace(trusted))
                    continue;
                if (string.Equals(authservId, trusted.Trim(), StringComparison.OrdinalIgnoreCase))
                    return line.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Ersetzt <c>Authentication-Results</c> durch höchstens einen Wert von vertrauenswürdigen authserv-id (RFC 8601).
    /// Alle übrigen Kopfzeilen bleiben unverändert.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildHeadersWithFilteredAuth(
        IReadOnlyDictionary<string, IReadOnlyList<string>> rawHeaders,
        IReadOnlySet<string>? trustedAuthServIds)
    {
        // Copying into a case-insensitive dictionary lets the lookup below find the header
        // whatever its letter case. If keys differ only in case, the later one replaces the
        // earlier.
        var filtered = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in rawHeaders)
            filtered[kv.Key] = kv.Value;

        if (!filtered.TryGetValue("Authentication-Results", out var values) || values.Count == 0)
            return filtered;

        var kept = SelectTopTrustedAuthenticationResultsLine(values, trustedAuthServIds);
        // An unmatched header is removed rather than passed on, so later code sees either one
        // trusted line or none.
        if (kept is null)
            filtered.Remove("Authentication-Results");
        else
            filtered["Authentication-Results"] = [kept];

        return filtered;
    }

    /// <summary>
    /// Each mail is classified once, and the list is sorted newest first.
    /// </summary>
    public static List<ClassifiedMailItem> ClassifyAll(
        IEnumerable<MailHeaderInfo> mails,
        MailFilterSettings settings)
        => mails
            .Select(m => new ClassifiedMailItem(m, MailClassifier.Classify(m, settings)))
            .OrderByDescending(x => x.Mail.Date)
            .ToList();

    /// <summary>
    /// Each filter keeps the input order, so items that are already sorted stay sorted within each
    /// group.
    /// </summary>
    public static void Partition(
        IReadOnlyList<ClassifiedMailItem> items,
        out List<ClassifiedMailItem> wichtig,
        out List<ClassifiedMailItem> unsicher,
        out List<ClassifiedMailItem> aussortiert)
    {
        wichtig = items.Where(i => i.Classification.Verdict == MailVerdict.Wichtig).ToList();
        unsicher = items.Where(i => i.Classification.Verdict == MailVerdict.Unsicher).ToList();
        aussortiert = items.Where(i => i.Classification.Verdict == MailVerdict.Aussortiert).ToList();
    }

    public static string StripHtmlPreview(string? text, int maxLen = 200)
        => TruncatePlainText(HtmlToPlainText(text), maxLen);

    /// <summary>Wandelt HTML oder reinen Text in lesbaren Klartext um (Skripte entfernt, Tags entfernt).</summary>
    public static string HtmlToPlainText(string? html, int maxLen = 200000)
    {
        if (string.IsNullOrWhiteSpace(html))
            return "";
        // Script and style blocks are removed together with their content first, because otherwise
        // their code would survive as text once the tags are gone.
        var noScript = Regex.Replace(html, @"<(script|style)\b[^>]*>[\s\S]*?</\1>", " ",
            RegexOptions.IgnoreCase);
        var plain = Regex.Replace(noScript, @"<[^>]+>", " ");
        // Entities are decoded only after the tags are stripped, so an encoded &lt;b&gt; stays as
        // visible text instead of being removed as a tag.
        plain = WebUtility.HtmlDecode(plain);
        // Runs of whitespace, including line breaks, collapse to one space.
        plain = Regex.Replace(plain, @"\s+", " ").Trim();
        return TruncatePlainText(plain, maxLen);
    }

    /// <summary>
    /// Cuts at maxLen characters with no ellipsis, and shorter text is returned as is.
    /// </summary>
    private static string TruncatePlainText(string text, int maxLen)
    {
        if (text.Length <= maxLen)
            return text;
        return text[..maxLen];
    }

    public static string TruncatePlainTextForMessage(string text)
        => TruncatePlainText(text, 200000);

    public static List<ClassifiedMailItem> MergeRecentAndArchive(
        IReadOnlyList<MailHeaderInfo> recentMails,
        IReadOnlyList<MailHeaderInfo> keptArchiveMails,
        MailFilterSettings settings)
    {
        // Recent mails win: an archive entry whose MessageId also appears among the recent ones is
        // skipped, compared case-sensitively.
        var recentIds = new HashSet<string>(recentMails.Select(m => m.MessageId), StringComparer.Ordinal);
        var items = ClassifyAll(recentMails, settings);
        foreach (var m in keptArchiveMails)
        {
            if (recentIds.Contains(m.MessageId))
                continue;
            // Archive items are classified the same way but flagged IsArchiveRange.
            items.Add(new ClassifiedMailItem(m, MailClassifier.Classify(m, settings), IsArchiveRange: true));
        }

        // The combined list is sorted again so archive items fall into place by date.
        return items.OrderByDescending(x => x.Mail.Date).ToList();
    }

    /// <summary>
    /// Inverts category-to-UIDs into UID-to-hints. For Promotions [5, 7] and Social [7], UID 5 gets
    /// gmail:Promotions and UID 7 gets both hints. Blank category names are skipped, and hints that
    /// differ only in letter case collapse into one.
    /// </summary>
    public static IReadOnlyDictionary<uint, IReadOnlyList<string>> MapGmailCategoryUidsToHints(
        IReadOnlyDictionary<string, IReadOnlyCollection<uint>> categoryToUids)
    {
        var map = new Dictionary<uint, HashSet<string>>();
        foreach (var kv in categoryToUids)
        {
            if (string.IsNullOrWhiteSpace(kv.Key))
                continue;
            var hint = "gmail:" + kv.Key.Trim();
            foreach (var uid in kv.Value)
            {
                if (!map.TryGetValue(uid, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    map[uid] = set;
                }

                set.Add(hint);
            }
        }

        return map.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value.ToList());
    }

    internal static string ExtractAuthServId(string line)
    {
        // The authserv-id is the text before the first semicolon, minus a trailing number
        // separated by whitespace.
        var semi = line.IndexOf(';');
        var head = semi < 0 ? line : line[..semi];
        var trimmed = head.Trim();
        return Regex.Replace(trimmed, @"\s+\d+$", "").Trim();
    }

    /// <summary>Datum wie beim Abruf: nur Uhrzeit heute, sonst TT.MM.</summary>
    public static string FormatMailDateForList(DateTimeOffset date, DateTimeOffset referenceLocal)
    {
        // Both values are converted to local time so that "today" is judged on the local calendar.
        var local = date.ToLocalTime();
        var reference = referenceLocal.ToLocalTime();
        if (local.Date == reference.Date)
            return local.ToString("HH:mm");
        return local.ToString("dd.MM.");
    }

    /// <summary>Kurzanzeige für die Sent-Liste: erster Empfänger (+n bei Mehrfachempfängern).</summary>
    public static string FormatSentToLine(IReadOnlyList<string>? toAddresses)
    {
        // For example, three recipients a, b and c give An: a +2.
        if (toAddresses is null || toAddresses.Count == 0)
            return "An: —";
        var first = toAddresses[0].Trim();
        if (toAddresses.Count == 1)
            return "An: " + first;
        return $"An: {first} +{toAddresses.Count - 1}";
    }

    /// <summary>
    /// Returns a predicate that marks which mails need a preview. Going newest first, every unread
    /// mail that is not Aussortiert qualifies, but only the newest 40 read ones do. With 50 read
    /// and 5 unread mails, 45 are selected.
    /// </summary>
    public static Func<MailHeaderInfo, bool> BuildPreviewNeedSelector(
        IReadOnlyList<MailHeaderInfo> mailsNewestFirst,
        MailFilterSettings settings)
    {
        var ordered = mailsNewestFirst.OrderByDescending(m => m.Date).ToList();
        var needIds = new HashSet<string>(StringComparer.Ordinal);
        var readPreviewCount = 0;
        foreach (var m in ordered)
        {
            if (MailClassifier.Classify(m, settings).Verdict == MailVerdict.Aussortiert)
                continue;
            if (!m.IsUnread)
            {
                // Read mails beyond the 40th are skipped, while unread mails further down still
                // qualify.
                if (readPreviewCount >= 40)
                    continue;
                readPreviewCount++;
            }

            needIds.Add(m.MessageId);
        }

        // The predicate matches by MessageId, so any header with a listed id is accepted.
        return h => needIds.Contains(h.MessageId);
    }

    /// <summary>Spaltenraster: schmal = ein Postfach je Zeile; genug Platz = eine Spalte je Postfach.</summary>
    public static (int Columns, int Rows) ResolveMailboxColumnGrid(
        double widthPx,
        int activeMailboxCount,
        double narrowThresholdPx = 900)
    {
        // For example, no active mailbox gives (1, 1), width 800 with three mailboxes gives (1,
        // 0), and width 1200 with three gives (3, 1).
        if (activeMailboxCount <= 0)
            return (1, 1);
        if (widthPx < narrowThresholdPx)
            return (1, 0);
        return (activeMailboxCount, 1);
    }
}

/// <summary>
/// Pairs a header with its classification. IsArchiveRange marks entries that MergeRecentAndArchive
/// added from the archive list.
/// </summary>
public sealed record ClassifiedMailItem(
    MailHeaderInfo Mail,
    MailClassification Classification,
    bool IsArchiveRange = false);
