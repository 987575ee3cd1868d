namespace GalriVo.Models;

/// <summary>Export/Import-Bundle für Cursor-Anweisungen.</summary>
public sealed class InstructionBundle
{
    /// <summary>
    /// Format version of the bundle; raise it if the entry layout changes so importers can tell
    /// formats apart.
    /// </summary>
    public int Version { get; set; } = 1;

    public DateTime ExportedUtc { get; set; }

    public List<InstructionBundleEntry> Entries { get; set; } = [];
}

/// <summary>
/// One exported instruction: RelativePath is taken from the user folder for General entries and
/// from the project folder (found again by ProjectId) for Project entries.
/// </summary>
public sealed class InstructionBundleEntry
{
    public string Name { get; set; } = "";
    public InstructionScope Scope { get; set; }
    public InstructionKind Kind { get; set; }
    public string? ProjectId { get; set; }
    public string RelativePath { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class CursorInstruction
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Description { get; set; } = "";
    public string Content { get; set; } = "";
    public InstructionScope Scope { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectFolderName { get; set; }
    public InstructionKind Kind { get; set; }
    public bool AlwaysApply { get; set; }
    public string? Globs { get; set; }
    public DateTime? LastModifiedUtc { get; set; }

    /// <summary>
    /// Every scope other than General is shown as "Projekt".
    /// </summary>
    public string ScopeLabel => Scope == InstructionScope.General ? "Allgemein" : "Projekt";
    /// <summary>
    /// Kinds without a case fall back to the enum member name.
    /// </summary>
    public string KindLabel => Kind switch
    {
        InstructionKind.CursorRule => "Cursor-Regel (.mdc)",
        InstructionKind.UserRulesDocument => "User Rules (Referenz)",
        InstructionKind.HookConfig => "Cursor Hooks",
        _ => Kind.ToString()
    };
}
