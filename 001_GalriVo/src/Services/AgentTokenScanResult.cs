using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Result of scanning local Claude Code and Codex CLI usage.  Pure data – no
/// WPF / UI dependency, so it can be unit-tested without a dispatcher.</summary>
public sealed record AgentTokenScanResult(
    IReadOnlyList<AgentUsageConsumptionRow> Rows,
    IReadOnlyList<CodexRateLimitSnapshot> CodexLimitSnapshots,
    int FilesChecked,
    int ClaudeFilesChecked,
    int CodexFilesChecked,
    int FilesNewlyParsed,
    int AnswerCount,
    int LinesSkipped,
    int InputCachedErrors,
    string ClaudeProjectsPath,
    string CodexSessionsPath,
    bool ClaudeFolderMissing,
    bool CodexFolderMissing);
