/*
 * Runs an external Python transcription script on a YouTube URL and returns the transcript file's
 * path and content. RunAsync locates the script, builds the argument list and hands it to
 * RunPythonAsync, which tries the python command first and then the py launcher. RunProcessAsync
 * streams every output line to the caller's onLine callback while also collecting it. After a zero
 * exit, the transcript file is taken from a path the script prints, or else the newest .txt file
 * in OutputDirectory. YouTubeTranscriptRunResult reports success, failure or cancellation.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace GalriVo.Services;

/// <summary>YouTube-Transkript per Whisper (Python-Tool tools/transskript).</summary>
public static class YouTubeTranscriptService
{
    /// <summary>
    /// A fixed folder under the user's Documents; RunAsync creates it before each run and passes it
    /// to the script as --output-dir.
    /// </summary>
    public static string OutputDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TransskriptTool", "Transcripts");

    public static string? ResolveScriptPath()
    {
        // Candidates are checked in order: the copy under the app root first, then two fixed
        // absolute locations. The first existing file wins, and the method returns null if none
        // exists.
        var candidates = new[]
        {
            Path.Combine(AppDiagnostics.AppRootDirectory, "tools", "transskript", "youtube_transcript_tool.py"),
            @"D:\Projekte\transskript\youtube_transcript_tool.py",
            @"C:\Projekte\transskript\youtube_transcript_tool.py"
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    public static string? ResolveRequirementsPath()
    {
        var script = ResolveScriptPath();
        if (script == null)
        {
            return null;
        }

        var dir = Path.GetDirectoryName(script);
        // requirements.txt is expected next to the script; this path is returned without checking
        // that the file exists.
        return dir == null ? null : Path.Combine(dir, "requirements.txt");
    }

    public static bool IsValidYouTubeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Only the host is checked, by substring, so hosts such as m.youtube.com also pass; the
        // path and query are not examined.
        return uri.Host.Contains("youtube.com", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Contains("youtu.be", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<YouTubeTranscriptRunResult> RunAsync(
        string url,
        string? language,
        string? model,
        Action<string> onLine,
        CancellationToken cancellationToken)
    {
        var scriptPath = ResolveScriptPath();
        if (scriptPath == null)
        {
            return YouTubeTranscriptRunResult.Fail("Python-Script nicht gefunden. Erwartet unter tools\\transskript\\ oder D:\\Projekte\\transskript.");
        }

        // Created before the run so the script can write into it and FindNewestTxt can list it
        // afterwards.
        Directory.CreateDirectory(OutputDirectory);

        var args = new List<string>
        {
            scriptPath,
            url.Trim(),
            "--srt",
            "--output-dir",
            OutputDirectory
        };

        if (!string.IsNullOrWhiteSpace(language))
        {
            args.Add("--language");
            args.Add(language.Trim());
        }

        // An empty model falls back to tiny, the same default that
        // YouTubeTranscriptSources.NormalizeWhisperModel uses, but here the name is not
        // lowercased.
        var whisperModel = string.IsNullOrWhiteSpace(model) ? "tiny" : model.Trim();
        args.Add("--model");
        args.Add(whisperModel);

        var (exitCode, output, cancelled) = await RunPythonAsync(
            args,
            onLine,
            cancellationToken);

        // Cancellation is checked before the exit code because a cancelled run also reports -1.
        if (cancelled)
        {
            return YouTubeTranscriptRunResult.CancelledResult(output);
        }

        if (exitCode != 0)
        {
            return YouTubeTranscriptRunResult.Fail(output);
        }

        // The path printed by the script takes precedence; the newest .txt in the output folder is
        // used only when no such line appears.
        var txtFile = ExtractTxtPath(output) ?? FindNewestTxt(OutputDirectory);
        if (string.IsNullOrWhiteSpace(txtFile) || !File.Exists(txtFile))
        {
            return YouTubeTranscriptRunResult.Fail("Transkription beendet, aber keine TXT-Datei gefunden.\n\n" + output);
        }

        var text = await File.ReadAllTextAsync(txtFile, cancellationToken);
        return YouTubeTranscriptRunResult.Success(txtFile, text, output);
    }

    private static async Task<(int ExitCode, string Output, bool Cancelled)> RunPythonAsync(
        IReadOnlyList<string> arguments,
        Action<string> onLine,
        CancellationToken token)
    {
        // A zero exit or a cancellation is final. Any other result, including python failing to
        // start (reported as -1), triggers one retry with py -3 and the same arguments. In that
        // case the returned output comes from the second attempt only; the first attempt's lines
        // reached onLine but are not part of the result.
        var result = await RunProcessAsync("python", arguments, onLine, token);
        if (result.ExitCode == 0 || result.Cancelled)
        {
            return result;
        }

        onLine(">> Fallback: Starte mit 'py -3' ...");
        return await RunProcessAsync("py", new[] { "-3" }.Concat(arguments).ToArray(), onLine, token);
    }

    private static async Task<(int ExitCode, string Output, bool Cancelled)> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        Action<string> onLine,
        CancellationToken token)
    {
        // Shared by both output handlers, which can fire on different threads, so each append
        // takes its lock; the lines of stdout and stderr may interleave in any order.
        var sb = new System.Text.StringBuilder();

        try
        {
            // ArgumentList passes each argument separately, so URLs and paths containing spaces
            // need no manual quoting. UseShellExecute must be false for output redirection to
            // work.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            foreach (var arg in arguments)
            {
                psi.ArgumentList.Add(arg);
            }

            using var process = new Process { StartInfo = psi };

            process.OutputDataReceived += (_, e) =>
            {
                // A null Data marks the end of the stream and is skipped.
                if (e.Data != null)
                {
                    lock (sb)
                    {
                        sb.AppendLine(e.Data);
                    }

                    onLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (sb)
                    {
                        sb.AppendLine(e.Data);
                    }

                    onLine(e.Data);
                }
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // When the token is cancelled, the whole process tree is killed; exceptions from Kill,
            // such as the process exiting in the meantime, are swallowed.
            await using var reg = token.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                    /* ignore */
                }
            });

            // On cancellation this throws OperationCanceledException, which the catch below turns
            // into a cancelled result that keeps the output gathered so far.
            await process.WaitForExitAsync(token);
            // Output is trimmed and the exit code is returned unchanged; RunAsync treats only 0 as
            // success.
            return (process.ExitCode, sb.ToString().Trim(), false);
        }
        catch (OperationCanceledException)
        {
            lock (sb)
            {
                return (-1, sb.ToString().Trim(), true);
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine(ex.Message);
            return (-1, sb.ToString().Trim(), false);
        }
    }

    private static string? ExtractTxtPath(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        // Takes the rest of the line after the first "TXT geschrieben:" marker, matched
        // case-insensitively, and strips whitespace and surrounding double quotes. The dot stops
        // at a newline, and any trailing carriage return is removed by Trim.
        var match = Regex.Match(output, @"TXT geschrieben:\s*(.+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim().Trim('"') : null;
    }

    private static string? FindNewestTxt(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }

        var files = new DirectoryInfo(folder).GetFiles("*.txt");
        if (files.Length == 0)
        {
            return null;
        }

        // Sorted by last write time, newest first, so index 0 is the most recently written file.
        Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
        return files[0].FullName;
    }
}

/// <summary>
/// The factories set consistent flags: Success sets Ok to true, Fail puts the message in both
/// ErrorMessage and Output, and CancelledResult keeps the collected output with a fixed error text.
/// </summary>
public sealed class YouTubeTranscriptRunResult
{
    public bool Ok { get; init; }

    public bool WasCancelled { get; init; }

    public string? TranscriptPath { get; init; }

    /// <summary>
    /// Set by Success to the full text read from the transcript file, not a shortened excerpt.
    /// </summary>
    public string Preview { get; init; } = "";

    public string Output { get; init; } = "";

    public string ErrorMessage { get; init; } = "";

    public static YouTubeTranscriptRunResult Success(string path, string preview, string output) =>
        new() { Ok = true, TranscriptPath = path, Preview = preview, Output = output };

    public static YouTubeTranscriptRunResult Fail(string message) =>
        new() { Ok = false, ErrorMessage = message, Output = message };

    public static YouTubeTranscriptRunResult CancelledResult(string output) =>
        new() { Ok = false, WasCancelled = true, Output = output, ErrorMessage = "Abgebrochen." };
}
