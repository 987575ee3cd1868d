using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace GalriVo.Services;

/// <summary>
/// Runs the evaluation script of the user's script folder (beside the prompt compiler's) for one
/// task: it builds the task's project and has the security jury review the result, then prints
/// its verdict as one JSON line.
/// </summary>
public static class TaskEvaluationService
{
    public const string ScriptName = "Invoke-TaskEvaluation.ps1";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string ScriptPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".cursor", "global-knowledge", "scripts", "lorbero-rag", ScriptName);

    public static string? ResolveScriptPath() => File.Exists(ScriptPath) ? ScriptPath : null;

    public static async Task<TaskEvaluationResult> EvaluateAsync(string taskId, string levelId)
    {
        if (ResolveScriptPath() is not { } script)
            return new TaskEvaluationResult { ErrorMessage = ScriptName + " nicht gefunden." };

        var watch = Stopwatch.StartNew();
        var start = new ProcessStartInfo
        {
            // Windows PowerShell on Windows; elsewhere PowerShell 7 (pwsh).
            FileName = OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script,
                     "-TaskId", taskId, "-SecurityLevel", levelId, "-BoardRoot", BoardStore.BoardRoot })
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Prozess wurde nicht gestartet.");
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // The verdict is the last JSON line; what the build printed before it is not read.
            var verdict = (await output).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('{'));
            if (verdict is null)
                return new TaskEvaluationResult { ErrorMessage = $"Prüfskript ohne Ergebnis beendet (Code {process.ExitCode}).\n{(await errors).Trim()}" };
            var result = JsonSerializer.Deserialize<TaskEvaluationResult>(verdict, JsonOptions) ?? new TaskEvaluationResult();
            return result with { Success = true, ErrorMessage = null, TotalMs = watch.ElapsedMilliseconds };
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or JsonException)
        {
            return new TaskEvaluationResult { ErrorMessage = "Prüfung konnte nicht ausgeführt werden: " + ex.Message };
        }
    }
}

/// <summary>Success says the evaluation ran; Passed is its verdict.</summary>
public sealed record TaskEvaluationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public bool BuildOk { get; init; }
    public bool JuryApproved { get; init; }
    public string JuryRisk { get; init; } = "";
    public string JurySummary { get; init; } = "";
    public long TotalMs { get; init; }
    public bool Passed => Success && BuildOk && JuryApproved;
}
