namespace GalriVo.Models;

public sealed class PromptCompileResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Fail leaves Markdown and the string metadata fields unset, so they are null on failure
    /// results.
    /// </summary>
    public string Markdown { get; init; }
    public string? ErrorMessage { get; init; }
    public int RawTokens { get; init; }
    public int CompiledTokens { get; init; }
    public bool RagUsed { get; init; }
    public int HitCount { get; init; }
    /// RAG-Chunks, die vom Qwen-Abruf-Check vor dem Prompt aussortiert wurden.
    public int RagFilteredCount { get; init; }
    public int RagSuspiciousCount { get; init; }
    public int IntentMs { get; init; }
    public int RagMs { get; init; }
    public int JuryMs { get; init; }
    public int TotalMs { get; init; }
    /// <summary>
    /// Defaults to approved so a result without a jury run never blocks the user.
    /// </summary>
    public bool JuryApproved { get; init; } = true;   // Compiler sollte nie blockieren
    public bool JurySkipped { get; init; } = true;
    public string IntentSource { get; init; } // "heuristics" | "jury"

    /// Jury-Bewertung des kompilierten Prompts (separat vom Abruf-Check `SecurityLevel`).
    public string JuryRisk { get; init; }     // pass | warn | block | skipped
    public string JurySummary { get; init; }
    public bool BlockClipboard { get; init; }

    // Qwen-Abruf-Check (Security-Level)
    public string SecurityLevel { get; init; }  // green | yellow | orange | red
    public string SecurityLabel { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set; token counts and timings stay zero.
    /// </summary>
    public static PromptCompileResult Fail(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
