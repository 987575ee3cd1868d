/*
 * Records of compiled prompts for a history list: each entry keeps the user's text, the compiled
 * Markdown, a meta line and the RAG, jury and security results, and the document wraps the
 * entries.
 */
namespace GalriVo.Models;

public sealed class PromptCompilerHistoryEntry
{
    public string Id { get; set; } = "";
    public string Utc { get; set; } = "";
    public string UserText { get; set; } = "";
    public string CompiledMarkdown { get; set; } = "";
    public string MetaLine { get; set; } = "";
    public string? TaskId { get; set; }
    public bool RagUsed { get; set; }
    public int HitCount { get; set; }
    public int TotalMs { get; set; }
    /// <summary>
    /// Starts true, matching PromptCompileResult.
    /// </summary>
    public bool JuryApproved { get; set; } = true;
    public string? JuryRisk { get; set; }
    public string? JurySummary { get; set; }
    public string? SecurityLevel { get; set; }
    public string? SecurityLabel { get; set; }
}

public sealed class PromptCompilerHistoryDocument
{
    public List<PromptCompilerHistoryEntry> Entries { get; set; } = new();
}
