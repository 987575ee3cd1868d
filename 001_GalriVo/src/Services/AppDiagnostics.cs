/*
 * Writes a timestamped session log and builds plain-text diagnostic reports from it. Each logged
 * line goes to a log file under the local application data folder, which is rotated by size, and
 * to an in-memory buffer capped at a fixed length; then LogAppended fires. BuildReport combines
 * environment data, the caller's DiagnosticsContext, board and dispatch snapshots, a file
 * inventory, a mail timing section and the tail of the session log. SaveReport writes a report to
 * a timestamped file and logs where it went. FileLock serializes log file writes and buffer edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalriVo.Models;
namespace GalriVo.Services;
public static class AppDiagnostics
{
    public const string BugReportFolderName = "BugReports";
    /// <summary>
    /// Rotation threshold of 5 MiB (5,242,880 bytes), checked before each append, so the file can
    /// exceed it by one line before it is rotated.
    /// </summary>
    private const long MaxLogBytes = 5 * 1024 * 1024;
    /// <summary>
    /// After each append, the oldest characters are cut so the buffer holds at most this many
    /// characters.
    /// </summary>
    private const int LiveBufferMaxChars = 120_000;
    private const string ProjectFileName = "LocalGantryAgentBoard.csproj";
    /// <summary>
    /// Shared by file appends and live buffer edits, so one lock orders both.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly StringBuilder LiveBuffer = new();
    public static string AppDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalriVo");
    public static string SessionLogPath => Path.Combine(AppDirectory, "SupportSession.log");
    public static string AppRootDirectory
    {
        get
        {
            // Walks from the executable's folder up through each parent and returns the first one
            // that contains the project file; if none does, the executable's folder is used.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (dir.GetFiles(ProjectFileName).Length > 0)
                    return dir.FullName;
            }

            return AppContext.BaseDirectory;
        }
    }

    public static string BugReportExportDirectory =>
        Path.Combine(AppDirectory, BugReportFolderName);

    public static void EnsureBugReportDirectory()
    {
        Directory.CreateDirectory(BugReportExportDirectory);
    }

    public static string CreateBugReportFileName()
    {
        // The name has one-second resolution, so two reports saved in the same second get the same
        // path, and File.WriteAllText replaces the earlier file.
        return $"AgentBoard-Diagnose-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
    }

    public static string GetDefaultBugReportSavePath()
    {
        return Path.Combine(BugReportExportDirectory, CreateBugReportFileName());
    }

    /// <summary>
    /// Creates the export folder if needed, writes the report as UTF-8, logs the path and returns
    /// it.
    /// </summary>
    public static string SaveReport(string content)
    {
        EnsureBugReportDirectory();
        var path = GetDefaultBugReportSavePath();
        File.WriteAllText(path, content, Encoding.UTF8);
        Log("UI", $"Bugreport automatisch gespeichert: {path}");
        return path;
    }
    /// <summary>
    /// Raised after every logged line, on the caller's thread, with no arguments.
    /// </summary>
    public static event Action? LogAppended;

    public static void Log(string category, string message)
    {
        // While inspection mode is on, nothing is written, buffered or signaled.
        if (InspectionMode.Enabled)
            return;

        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{category}] {message}";
        // File errors are swallowed inside AppendToFile, so the line still reaches the buffer and
        // the event even if the disk write fails.
        AppendToFile(line);
        AppendToLiveBuffer(line);
        LogAppended?.Invoke();
    }

    /// <summary>
    /// Produces "context | TypeName: message", with the stack trace on the following lines; only
    /// the outer exception's message is included.
    /// </summary>
    public static void LogException(string category, Exception ex, string? context = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(context))
            sb.Append(context).Append(" | ");
        sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            sb.AppendLine().Append(ex.StackTrace);
        Log(category, sb.ToString());
    }

    public static string BuildReport(DiagnosticsContext? ctx = null)
    {
        // Without a context, string fields print as "—" and all counts as 0.
        ctx ??= new DiagnosticsContext();
        var report = new StringBuilder();
        report.AppendLine("LORBERO AGENT BOARD – DIAGNOSE / BUGREPORT");
        report.AppendLine(new string('=', 60));
        report.AppendLine($"Erstellt:     {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"Rechner:      {Environment.MachineName}");
        report.AppendLine($"Benutzer:     {Environment.UserName}");
        report.AppendLine($"Prozess-ID:   {Environment.ProcessId}");
        report.AppendLine($"OS:           {Environment.OSVersion}");
        report.AppendLine($".NET:         {Environment.Version}");
        report.AppendLine($"EXE:          {Environment.ProcessPath ?? AppContext.BaseDirectory}");
        report.AppendLine($"Arbeitsverz.: {Environment.CurrentDirectory}");
        report.AppendLine($"App-Ordner:   {AppRootDirectory}");
        report.AppendLine($"BugReports:   {BugReportExportDirectory}");
        report.AppendLine($"Board-Root:   {BoardStore.BoardRoot}");
        report.AppendLine();

        report.AppendLine("UI / SESSION");
        report.AppendLine(new string('-', 40));
        report.AppendLine($"Aktive Seite:     {ctx.CurrentPage ?? "—"}");
        report.AppendLine($"Ausgewählte Task: {ctx.SelectedTaskSummary ?? "—"}");
        report.AppendLine($"Statuszeile:      {ctx.SummaryText ?? "—"}");
        report.AppendLine($"Dispatch:         {ctx.DispatchStatus ?? "—"}");
        report.AppendLine();
        report.Append(PcConnectionDiagnostics.BuildSnapshot());
        report.AppendLine();
        // The connection test section appears only when the caller supplied one, trimmed of
        // surrounding whitespace.
        if (!string.IsNullOrWhiteSpace(ctx.ConnectionTestReport))
        {
            report.AppendLine(ctx.ConnectionTestReport!.Trim());
            report.AppendLine();
        }
        report.AppendLine("BOARD (Momentaufnahme)");
        report.AppendLine(new string('-', 40));
        report.AppendLine($"Inbox:      {ctx.InboxCount}");
        report.AppendLine($"Ready:      {ctx.ReadyCount}");
        report.AppendLine($"In Arbeit:  {ctx.InProgressCount}");
        report.AppendLine($"Fertig:     {ctx.DoneCount}");
        report.AppendLine($"Archiv:     {ctx.ArchivedCount}");
        report.AppendLine();

        // Both helpers catch their own read errors and print them as report lines, so a damaged
        // board or dispatch file does not stop the report.
        AppendBoardFileInfo(report);
        AppendDispatchFileInfo(report);
        report.AppendLine();

        if (!string.IsNullOrWhiteSpace(ctx.UserNote))
        {
            report.AppendLine("NUTZER-ANMERKUNG");
            report.AppendLine(new string('-', 40));
            report.AppendLine(ctx.UserNote.Trim());
            report.AppendLine();
        }

        report.AppendLine("PROTOKOLL-DATEIEN");
        report.AppendLine(new string('-', 40));
        AppendInventoryLine(report, "SupportSession.log", SessionLogPath);
        AppendInventoryLine(report, "SupportSession.log.prev", SessionLogPath + ".prev");
        AppendInventoryLine(report, "board.json", BoardStore.BoardPath);
        AppendInventoryLine(report, "dispatch.json", AgentDispatchService.DispatchPath);
        AppendInventoryLine(report, "archive.json", BoardStore.ArchivePath);
        AppendInventoryLine(report, "BugReports (Export)", BugReportExportDirectory);
        report.AppendLine();

        report.AppendLine("MAIL-ABRUFZEITEN");
        report.AppendLine(new string('-', 40));
        MailFetchTimingDiagnostics.AppendBugReportSection(report, logPath: null);
        report.AppendLine();

        report.AppendLine("SITZUNGS-PROTOKOLL");
        report.AppendLine(new string('-', 40));
        // Only the last 48,000 characters of the session log are included.
        report.AppendLine(ReadUtf8FileTail(SessionLogPath, 48_000));

        return report.ToString();
    }

    private static void AppendBoardFileInfo(StringBuilder sb)
    {
        try
        {
            // A missing file is reported differently from a file that exists but fails to load.
            if (!File.Exists(BoardStore.BoardPath))
            {
                sb.AppendLine("board.json: — fehlt");
                return;
            }

            var board = BoardStore.LoadBoard();
            sb.AppendLine($"board.json version: {board.Version}");
            sb.AppendLine($"board.json updated: {board.UpdatedUtc:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine($"Projekte:           {board.Projects.Count}");
            sb.AppendLine($"Tasks gesamt:       {board.Tasks.Count}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"board.json: Lesefehler ({ex.Message})");
        }
    }

    private static void AppendDispatchFileInfo(StringBuilder sb)
    {
        try
        {
            var dispatch = AgentDispatchService.LoadDispatch();
            // A null result is treated as meaning no dispatch is active.
            if (dispatch is null)
            {
                sb.AppendLine("dispatch.json: — kein aktiver Dispatch");
                return;
            }

            sb.AppendLine($"dispatch taskId:  {dispatch.TaskId}");
            sb.AppendLine($"dispatch status:  {dispatch.Status}");
            sb.AppendLine($"dispatch seit:    {dispatch.DispatchedUtc:yyyy-MM-dd HH:mm:ss} UTC");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"dispatch.json: Lesefehler ({ex.Message})");
        }
    }

    private static void AppendToFile(string line)
    {
        try
        {
            // Directory creation, rotation and append run under one lock, so no other thread can
            // rotate the file between the size check and the write.
            lock (FileLock)
            {
                Directory.CreateDirectory(AppDirectory);
                RotateIfNeeded();
                File.AppendAllText(SessionLogPath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging darf nie die App stören.
        }
    }

    private static void AppendToLiveBuffer(string line)
    {
        lock (FileLock)
        {
            LiveBuffer.AppendLine(line);
            // Example: with 119,990 characters buffered, appending a 30-character line gives
            // 120,020 plus the newline, and the first 22 characters (including that newline's two
            // on Windows) are removed so exactly 120,000 remain.
            if (LiveBuffer.Length > LiveBufferMaxChars)
                LiveBuffer.Remove(0, LiveBuffer.Length - LiveBufferMaxChars);
        }
    }

    /// <summary>
    /// Renames the current log to ".prev", replacing any older one, so at most two generations
    /// exist. If the rename fails, the error is ignored and appending continues on the oversized
    /// file.
    /// </summary>
    private static void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(SessionLogPath))
                return;

            var info = new FileInfo(SessionLogPath);
            if (info.Length <= MaxLogBytes)
                return;

            var prev = SessionLogPath + ".prev";
            if (File.Exists(prev))
                File.Delete(prev);
            File.Move(SessionLogPath, prev);
        }
        catch
        {
            // ignorieren
        }
    }

    private static void AppendInventoryLine(StringBuilder sb, string label, string path)
    {
        try
        {
            // Directories report only their top-level file count. Files report their size in KB to
            // one decimal place; for example, 2,048 bytes shows as "2.0 KB".
            if (Directory.Exists(path))
            {
                var count = Directory.GetFiles(path).Length;
                sb.AppendLine($"{label}: {path} (Ordner, {count} Datei(en))");
                return;
            }

            if (!File.Exists(path))
            {
                sb.AppendLine($"{label}: — fehlt ({path})");
                return;
            }

            var info = new FileInfo(path);
            sb.AppendLine($"{label}: {path} ({info.Length / 1024.0:F1} KB, {info.LastWriteTime:yyyy-MM-dd HH:mm})");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"{label}: Fehler ({ex.Message})");
        }
    }

    private static string ReadUtf8FileTail(string path, int maxChars)
    {
        if (!File.Exists(path))
            return "(Datei nicht vorhanden.)";

        try
        {
            // Shared read, write and delete access lets logging continue appending to the file, or
            // rotate it, while it is being read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = stream.Length;
            if (length <= 0)
                return "(leer)";

            // Reads up to five bytes per wanted character from the end of the file. For 48,000
            // characters that is 240,000 bytes; a smaller file is read whole. Starting mid-file
            // can split a UTF-8 sequence, which decodes as a replacement character at the start of
            // the text.
            var readBytes = (int)Math.Min(length, maxChars * 5L);
            stream.Seek(-readBytes, SeekOrigin.End);
            var buffer = new byte[readBytes];
            var read = stream.Read(buffer, 0, buffer.Length);
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            if (text.Length > maxChars)
                text = text[^maxChars..];
            return text;
        }
        catch (Exception ex)
        {
            return "(Lesefehler: " + ex.Message + ")";
        }
    }
}
/// <summary>
/// UI state supplied by the caller for BuildReport; any member left unset prints as "—" or 0.
/// </summary>
public sealed record DiagnosticsContext
{
    public string? CurrentPage { get; init; }
    public string? SelectedTaskSummary { get; init; }
    public string? SummaryText { get; init; }
    public string? DispatchStatus { get; init; }
    public string? UserNote { get; init; }
    public int InboxCount { get; init; }
    public int ReadyCount { get; init; }
    public int InProgressCount { get; init; }
    public int DoneCount { get; init; }
    public int ArchivedCount { get; init; }
    public string? ConnectionTestReport { get; init; }
}
