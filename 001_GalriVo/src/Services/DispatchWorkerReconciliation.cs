/*
 * Closes active worker records by reading the worker log that CursorLauncher appends to, or by
 * age. Reconcile takes the active records from DispatchWorkersService and scans the cached log
 * lines for the latest start and the matching exit line of each task. A non-zero exit, or no exit
 * within 15 minutes of dispatch, is reported to AgentDispatchService.CompleteDispatch as a
 * failure. Without a log file, only the age rule applies. The log lines are held in a static cache
 * under one lock, and ReadTail reads from the same cache.
 */
using System.IO;
using System.Text.RegularExpressions;
using GalriVo.Models;

namespace GalriVo.Services;

public static partial class DispatchWorkerReconciliation
{
    private static string WorkerLogPath => CursorLauncher.WorkerLogPath;
    /// <summary>
    /// Measured from DispatchedUtc; both timeout messages below say 15 minutes, so they need
    /// changing together with this value.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);
    private static readonly object WorkerLogCacheGate = new();
    /// <summary>
    /// -1 never equals a real file length, so the first call always reads the file.
    /// </summary>
    private static long _cachedWorkerLogLength = -1;
    private static DateTime _cachedWorkerLogWriteUtc = DateTime.MinValue;
    private static string[] _cachedWorkerLogLines = Array.Empty<string>();

    public static int Reconcile(BoardDocument board)
    {
        var active = DispatchWorkersService.GetActiveWorkers();
        // No active workers means no log access at all.
        if (active.Count == 0)
            return 0;

        if (!File.Exists(WorkerLogPath))
            return ReconcileStaleOnly(board, active);

        var lines = ReadWorkerLogLines();
        var completed = 0;

        foreach (var worker in active)
        {
            if (TryReadWorkerExit(lines, worker, out var exitCode, out var detail))
            {
                // An exit code of 0 is found but not completed here, and continue also skips the
                // timeout check, so such a worker is never timed out by this method.
                if (exitCode != 0)
                {
                    // Uses the line before the exit line when TryReadWorkerExit found one,
                    // otherwise a generic text with the code.
                    var result = string.IsNullOrWhiteSpace(detail)
                        ? $"Cursor Agent beendet mit Code {exitCode}."
                        : detail.Trim();
                    AgentDispatchService.CompleteDispatch(worker.TaskId, result, success: false);
                    completed++;
                }
                continue;
            }

            // A worker with no exit line dispatched 16 minutes ago is failed; one dispatched 14
            // minutes ago is left for a later call.
            if (DateTime.UtcNow - worker.DispatchedUtc > StaleAfter)
            {
                AgentDispatchService.CompleteDispatch(
                    worker.TaskId,
                    "Worker-Timeout: Keine Antwort seit über 15 Minuten. Unter Dispatch prüfen oder erneut senden.",
                    success: false);
                completed++;
            }
        }

        return completed;
    }

    public static string[] ReadTail(int maxLines)
        => ReadWorkerLogLines().Where(line => !string.IsNullOrWhiteSpace(line)).TakeLast(Math.Max(0, maxLines)).ToArray();

    /// <summary>
    /// Rereads the log only when its length or write time changed since the last read; the
    /// launcher appends while the board reads, so it is opened shared.
    /// </summary>
    private static string[] ReadWorkerLogLines()
    {
        lock (WorkerLogCacheGate)
        {
            var info = new FileInfo(WorkerLogPath);
            if (!info.Exists)
                return Array.Empty<string>();
            // Both length and write time must match for the cached lines to be reused.
            if (info.Length == _cachedWorkerLogLength && info.LastWriteTimeUtc == _cachedWorkerLogWriteUtc)
                return _cachedWorkerLogLines;
            try
            {
                using var stream = new FileStream(WorkerLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                // Splitting on '\n' and trimming '\r' handles both LF and CRLF; a final newline
                // leaves an empty last element.
                _cachedWorkerLogLines = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
                // Length and time come from the FileInfo taken before the read, so text appended
                // during the read changes them and the next call reads again.
                _cachedWorkerLogLength = info.Length;
                _cachedWorkerLogWriteUtc = info.LastWriteTimeUtc;
            }
            catch (IOException)
            {
                // The last lines read stay in use until the file can be read again.
            }
            return _cachedWorkerLogLines;
        }
    }

    private static int ReconcileStaleOnly(
        BoardDocument board,
        IReadOnlyList<DispatchWorkerEntry> active)
    {
        var completed = 0;
        foreach (var worker in active)
        {
            // The comparison is <=, so a worker exactly 15 minutes old is not yet stale.
            if (DateTime.UtcNow - worker.DispatchedUtc <= StaleAfter)
                continue;

            AgentDispatchService.CompleteDispatch(
                worker.TaskId,
                "Worker-Timeout: Kein Protokoll gefunden. Bitte erneut senden.",
                success: false);
            completed++;
        }

        return completed;
    }

    /// <summary>
    /// Searches backwards for the latest start line of this task, then forwards for the first
    /// "Agent beendet mit Code" line after it that ends in the same task ID, as CursorLauncher
    /// writes it, so the exit of another task running at the same time is not taken for this one.
    /// </summary>
    private static bool TryReadWorkerExit(
        string[] lines,
        DispatchWorkerEntry worker,
        out int exitCode,
        out string? detail)
    {
        exitCode = -1;
        detail = null;

        var startIndex = -1;
        // Going backwards finds the most recent start, so the exit of an earlier run of the same
        // task is not read as this run's.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];
            // The task ID is matched as a case-insensitive substring anywhere in the line.
            if (!line.Contains(worker.TaskId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (line.Contains("Dispatch gestartet", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Inline-Agent startet", StringComparison.OrdinalIgnoreCase))
            {
                startIndex = i;
                break;
            }
        }

        if (startIndex < 0)
            return false;

        // Log stamps are parsed as local time, hence the conversion; with a dispatch at 10:00:00
        // local, a line stamped 09:59:55 is still examined, one stamped 09:59:45 is skipped, and
        // lines without a stamp are always examined.
        var dispatchLocal = worker.DispatchedUtc.ToLocalTime();
        for (var i = startIndex + 1; i < lines.Length; i++)
        {
            var line = lines[i];
            var stamp = TryParseLogTime(line);
            if (stamp is not null && stamp.Value < dispatchLocal.AddSeconds(-10))
                continue;

            var exitMatch = AgentExitRegex().Match(line);
            // The line must end in a middle dot, a space and this task's ID, so another task's
            // exit line is passed over.
            if (!exitMatch.Success || !line.EndsWith("· " + worker.TaskId, StringComparison.OrdinalIgnoreCase))
                continue;

            exitCode = int.Parse(exitMatch.Groups["code"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Detail comes only from the line directly before the exit line, and only if that line
            // lies after the start line, is not another exit or status line and is longer than 8
            // characters after trimming.
            if (i > startIndex + 1)
            {
                var prev = lines[i - 1].Trim();
                if (!AgentExitRegex().IsMatch(prev)
                    && !prev.Contains("Agent laeuft", StringComparison.OrdinalIgnoreCase)
                    && !prev.Contains("Agent status:", StringComparison.OrdinalIgnoreCase)
                    && prev.Length > 8)
                {
                    detail = StripLogPrefix(prev);
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// A bracketed stamp anywhere in the line is tried first, then a plain stamp at the line start;
    /// a match that is not a real date, such as month 13, fails TryParseExact and falls through to
    /// null.
    /// </summary>
    private static DateTime? TryParseLogTime(string line)
    {
        var m = BracketTimeRegex().Match(line);
        if (m.Success
            && DateTime.TryParseExact(m.Groups["t"].Value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
        {
            return parsed;
        }

        m = PlainTimeRegex().Match(line);
        if (m.Success
            && DateTime.TryParseExact(m.Groups["t"].Value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Only a leading plain stamp is anchored. A bracket stamp is cut out where it stands, even
    /// when it sits later in the line.
    /// </summary>
    private static string StripLogPrefix(string line)
    {
        // A plain stamp is matched together with its trailing whitespace, which is why its length
        // alone is cut off.
        var plain = PlainTimeRegex().Match(line);
        if (plain.Success)
            return line[plain.Length..].Trim();

        var bracket = BracketTimeRegex().Match(line);
        if (bracket.Success)
            return line.Remove(bracket.Index, bracket.Length).Trim();

        return line;
    }

    [GeneratedRegex(@"\[(?<t>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\]")]
    private static partial Regex BracketTimeRegex();

    [GeneratedRegex(@"^(?<t>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\s")]
    private static partial Regex PlainTimeRegex();

    /// <summary>
    /// \d+ takes no minus sign, so a line with a negative code does not match at all.
    /// </summary>
    [GeneratedRegex(@"Agent beendet mit Code (?<code>\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex AgentExitRegex();
}
