namespace GalriVo.Models;

/// <summary>board.json and archive.json: the tasks and the project overview.</summary>
public sealed class BoardDocument
{
    public int Version { get; set; } = 1;
    public DateTime UpdatedUtc { get; set; }
    public string? Comment { get; set; }
    public List<AgentTask> Tasks { get; set; } = new();
    public List<ProjectOverview> Projects { get; set; } = new();
}

public sealed class ProjectOverview
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string ShortDescription { get; set; } = "";
    public int? CompletionPercent { get; set; }
    public List<string> Features { get; set; } = new();
    public string? LastWorkedOn { get; set; }
    public string? Notes { get; set; }
    public string? FolderPath { get; set; }
    public DateTime? LastEditedUtc { get; set; }
    public string? LastEditedFile { get; set; }
}
