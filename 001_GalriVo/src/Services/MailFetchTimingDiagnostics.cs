/*
 * Records how long each phase of a mail fetch takes, keeps the results in a rolling log file and
 * turns that file into a bug-report section. A caller gets a MailFetchTimingSession through Begin,
 * fills the phase properties while fetching and finishes with CommitSuccess or CommitFailure. The
 * commit formats one pipe-separated line and appends it under a shared lock. The log holds at most
 * MaxReportLines lines, and the oldest are dropped as new ones arrive. MailFetchTimingDiagnostics
 * later reads the newest lines and keeps only those that match the exact line layout and contain
 * no address or subject markers. It also replaces any error text with a yes flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriVo.Models;

namespace GalriVo.Services;

public sealed class MailFetchTimingSession
{
    /// <summary>
    /// Overrides the log directory when set, and null falls back to MailAccountStore.DefaultRoot.
    /// It is static, so it affects every session in the process.
    /// </summary>
    private static string? _testLogRoot;
    /// <summary>
    /// Guards both the per-kind counter and the read-modify-write of the log file, so concurrent
    /// commits cannot interleave or lose lines.
    /// </summary>
    private static readonly object FileLock = new();
    /// <summary>
    /// Keeps a running count of sessions created per kind in this process, which is used for the
    /// number in the Postfach field.
    /// </summary>
    private static readonly Dictionary<MailAccountKind, int> NextMailboxNumber = new();

    private readonly MailAccountKind _kind;
    private readonly int _mailboxNumber;
    /// <summary>
    /// Starts at construction, so gesamt covers everything from Begin until the commit, not just
    /// the sum of the phase properties.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _total = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Phase durations and counts are plain settable values filled in by the fetch code, and any
    /// left unset are written as 0.
    /// </summary>
    public long ConnectMs { get; set; }
    public long AuthenticateMs { get; set; }
    public long OpenFolderMs { get; set; }
    public long SearchMs { get; set; }
    public long HeadersMs { get; set; }
    public int PreviewCount { get; set; }
    public long PreviewSumMs { get; set; }
    public long GmailCategoriesMs { get; set; }
    public long SentRecipientsMs { get; set; }
    public long ClassifyDisplayMs { get; set; }

    internal MailFetchTimingSession(MailAccountKind kind)
    {
        _kind = kind;
        // Numbers start at 1 per kind: the first Gmail session gets #1 and the second gets #2,
        // while the first Gmx session also gets #1.
        lock (FileLock)
        {
            if (!NextMailboxNumber.TryGetValue(kind, out var n))
                n = 0;
            n++;
            NextMailboxNumber[kind] = n;
            _mailboxNumber = n;
        }
    }

    public static MailFetchTimingSession Begin(MailAccountKind kind) => new(kind);

    public static void SetLogRootForTests(string? rootDirectory) => _testLogRoot = rootDirectory;

    /// <summary>
    /// Recomputed on each access, so a root set by SetLogRootForTests takes effect at the next
    /// append.
    /// </summary>
    public static string LogPath => Path.Combine(_testLogRoot ?? MailAccountStore.DefaultRoot, "abruf-zeiten.log");

    public void CommitSuccess(int messageCount)
    {
        // Stopping first fixes the total before the line is built.
        _total.Stop();
        TryAppendLine(BuildLine(messageCount, null));
    }

    public void CommitFailure(Exception ex, MailAccountKind kind, int messageCount = 0)
    {
        _total.Stop();
        // The exception is converted by ImapMailSource.MapException, and only the resulting
        // message text is logged.
        var mapped = ImapMailSource.MapException(ex, kind);
        TryAppendLine(BuildLine(messageCount, mapped.Message));
    }

    /// <summary>
    /// The field order and spelling here must stay in step with TimingLineRegex. A line that no
    /// longer matches is not shown in the bug report and is only counted as skipped.
    /// </summary>
    private string BuildLine(int messageCount, string? errorMessage)
    {
        var account = _kind switch
        {
            MailAccountKind.Gmail => "Gmail",
            MailAccountKind.Gmx => "Gmx",
            _ => "Andere",
        };

        var sb = new System.Text.StringBuilder();
        // Uses local time, formatted with the invariant culture so the digits and separators match
        // the report pattern.
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" | Postfach=").Append(account).Append('#').Append(_mailboxNumber);
        sb.Append(" | verbinden=").Append(ConnectMs).Append("ms");
        sb.Append(" | anmelden=").Append(AuthenticateMs).Append("ms");
        sb.Append(" | ordner=").Append(OpenFolderMs).Append("ms");
        sb.Append(" | suchen=").Append(SearchMs).Append("ms");
        sb.Append(" | kopfdaten=").Append(HeadersMs).Append("ms");
        // Written as count+sum, so 12 previews taking 340 ms in total give vorschau=12+340ms.
        sb.Append(" | vorschau=").Append(PreviewCount).Append('+').Append(PreviewSumMs).Append("ms");
        sb.Append(" | gmail-kategorien=").Append(GmailCategoriesMs).Append("ms");
        sb.Append(" | gesendet-empfaenger=").Append(SentRecipientsMs).Append("ms");
        sb.Append(" | einstufen-anzeige=").Append(ClassifyDisplayMs).Append("ms");
        sb.Append(" | gesamt=").Append(_total.ElapsedMilliseconds).Append("ms");
        sb.Append(" | nachrichten=").Append(messageCount);
        // The fehler field is only appended on failure, and the report regex treats it as
        // optional.
        if (errorMessage is not null)
            sb.Append(" | fehler=").Append(errorMessage);
        return sb.ToString();
    }

    /// <summary>
    /// Rewrites the whole file on each call: it reads the existing lines, adds one and keeps the
    /// newest MaxReportLines. With 200 lines present the new line makes 201, so the oldest is
    /// dropped and 200 remain.
    /// </summary>
    internal static void TryAppendLine(string line)
    {
        try
        {
            lock (FileLock)
            {
                var path = LogPath;
                // Creates the directory on first use so the initial write does not fail.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var lines = File.Exists(path)
                    ? File.ReadAllLines(path, System.Text.Encoding.UTF8).ToList()
                    : new List<string>();
                lines.Add(line);
                if (lines.Count > MailFetchTimingDiagnostics.MaxReportLines)
                    lines = lines.Skip(lines.Count - MailFetchTimingDiagnostics.MaxReportLines).ToList();
                File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnose darf Mailabruf nie abbrechen.
        }
    }
}

public static class MailFetchTimingDiagnostics
{
    /// <summary>
    /// Upper bound shared by the writer's trimming and the reader's tail selection.
    /// </summary>
    public const int MaxReportLines = 200;

    /// <summary>
    /// Always uses the default root, unlike LogPath, which honours the test override.
    /// </summary>
    public static string ProductionLogPath =>
        Path.Combine(MailAccountStore.DefaultRoot, "abruf-zeiten.log");

    /// <summary>
    /// Matches exactly the layout produced by BuildLine and is anchored at both ends. Only the
    /// trailing fehler part may contain arbitrary text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TimingLineRegex = new(
        @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \| Postfach=(Gmail|Gmx|Andere)#\d+ \| verbinden=\d+ms \| anmelden=\d+ms \| ordner=\d+ms \| suchen=\d+ms \| kopfdaten=\d+ms \| vorschau=\d+\+\d+ms \| gmail-kategorien=\d+ms \| gesendet-empfaenger=\d+ms \| einstufen-anzeige=\d+ms \| gesamt=\d+ms \| nachrichten=\d+( \| fehler=.*)?$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Before checking the layout, this rejects blank lines, any line containing an @ (even inside
    /// an error message) and lines with Betreff: or Absender: in any letter case.
    /// </summary>
    public static bool IsReportableTimingLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;
        if (line.Contains('@', StringComparison.Ordinal))
            return false;
        if (line.Contains("Betreff:", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Absender:", StringComparison.OrdinalIgnoreCase))
            return false;
        return TimingLineRegex.IsMatch(line);
    }

    /// <summary>
    /// Cuts everything from the first fehler marker onward and puts ja in its place, so error text
    /// never reaches the report. Lines without the marker are returned unchanged.
    /// </summary>
    public static string ToReportLine(string line)
    {
        var errorMarker = " | fehler=";
        var idx = line.IndexOf(errorMarker, StringComparison.Ordinal);
        if (idx >= 0)
            return line[..idx] + " | fehler=ja";
        return line;
    }

    /// <summary>
    /// Every outcome, including a missing file or a read error, writes at least one line to the
    /// given builder.
    /// </summary>
    public static void AppendBugReportSection(System.Text.StringBuilder sb, string? logPath = null)
    {
        logPath ??= ProductionLogPath;
        try
        {
            if (!File.Exists(logPath))
            {
                sb.AppendLine("keine Abrufzeiten vorhanden");
                return;
            }

            List<string> allLines;
            // Opened with FileShare.ReadWrite and without taking FileLock, so it can read while
            // the log is held open elsewhere.
            using (var stream = new FileStream(
                       logPath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                allLines = new List<string>();
                string? l;
                while ((l = reader.ReadLine()) is not null)
                    allLines.Add(l);
            }
            // Only the newest MaxReportLines lines are considered, even if the file has grown
            // beyond that.
            var lines = allLines.Count > MaxReportLines
                ? allLines.Skip(allLines.Count - MaxReportLines).ToList()
                : allLines;

            var skipped = 0;
            foreach (var line in lines)
            {
                if (IsReportableTimingLine(line))
                    sb.AppendLine(ToReportLine(line));
                else
                    skipped++;
            }
            // Rejected lines are not shown but are counted, for example (3 Zeile(n) ausgelassen).
            if (skipped > 0)
                sb.AppendLine($"({skipped} Zeile(n) ausgelassen)");
        }
        catch (Exception ex)
        {
            // Only the exception type name is written, not its message.
            sb.AppendLine($"keine Abrufzeiten vorhanden ({ex.GetType().Name})");
        }
    }

    public static string BuildBugReportSectionText(string? logPath = null)
    {
        var sb = new System.Text.StringBuilder();
        AppendBugReportSection(sb, logPath);
        // TrimEnd removes the trailing line break added by AppendLine.
        return sb.ToString().TrimEnd();
    }
}
