/*
 * Tests BoardStore's load, save and archive behaviour on the folder TestRoot provides, and
 * ProjectScanner's scan for the newest file. The tests cover the archive cutoff and its two
 * failure paths, and a round trip of tasks with criteria and log. They also cover mapping a legacy
 * projectId with unknown JSON kept in ExtensionData, and seeding a fresh board with the catalogue
 * projects.
 */
using System.Text.Json;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.Tests;

public class BoardStoreTests : TestRoot
{
    /// <summary>
    /// CreatedUtc and UpdatedUtc get the same time, so the archive tests hold whichever of them the
    /// cutoff reads.
    /// </summary>
    private static AgentTask Task(string id, string status, DateTime updatedUtc) => new()
    {
        Id = id,
        Project = "General",
        Title = id,
        Status = status,
        Priority = 3,
        CreatedUtc = updatedUtc,
        UpdatedUtc = updatedUtc
    };

    [Fact]
    public void Archive_job_moves_only_done_tasks_older_than_the_cutoff()
    {
        var board = BoardStore.LoadBoard();
        var old = DateTime.UtcNow.AddDays(-20);
        board.Tasks.Add(Task("alt-fertig", BoardStatuses.Done, old));
        board.Tasks.Add(Task("neu-fertig", BoardStatuses.Done, DateTime.UtcNow.AddDays(-2)));
        board.Tasks.Add(Task("alt-offen", BoardStatuses.Ready, old));
        BoardStore.SaveBoard(board);

        // Only alt-fertig is both done and older than 14 days; neu-fertig is 2 days old, and
        // alt-offen is not done.
        Assert.Equal(1, BoardStore.ArchiveOldDoneTasks(14));

        // The remaining tasks keep their board order.
        Assert.Equal(["neu-fertig", "alt-offen"], BoardStore.LoadBoard().Tasks.Select(t => t.Id));
        var archived = Assert.Single(BoardStore.LoadArchive().Tasks);
        Assert.Equal(("alt-fertig", BoardStatuses.Archived), (archived.Id, archived.Status));
        Assert.Contains(archived.Log, l => l.EndsWith("Ins Archiv verschoben (Curator)"));
        // A second run finds nothing left to move.
        Assert.Equal(0, BoardStore.ArchiveOldDoneTasks(14));
    }

    [Fact]
    public void A_failed_archive_write_leaves_the_tasks_on_the_board()
    {
        var board = BoardStore.LoadBoard();
        board.Tasks.Add(Task("alt-fertig", BoardStatuses.Done, DateTime.UtcNow.AddDays(-20)));
        BoardStore.SaveBoard(board);
        // A folder in the archive file's place makes its write fail.
        Directory.CreateDirectory(BoardStore.ArchivePath);

        // The board must still hold the task after the archive write throws, so no task is lost
        // between the two files.
        Assert.ThrowsAny<Exception>(() => BoardStore.ArchiveOldDoneTasks(14));

        Assert.Equal(["alt-fertig"], BoardStore.LoadBoard().Tasks.Select(t => t.Id));
    }

    [Fact]
    public void An_unreadable_board_blocks_the_archive_job_and_keeps_a_backup()
    {
        Directory.CreateDirectory(BoardRoot);
        File.WriteAllText(BoardStore.BoardPath, "{ kaputt");

        // A corrupt board raises StorageBlockedException rather than being replaced by an empty
        // one.
        Assert.Throws<BoardStore.StorageBlockedException>(() => BoardStore.ArchiveOldDoneTasks(14));

        Assert.Equal("{ kaputt", File.ReadAllText(BoardStore.BoardPath));
        // The original file stays as it was, and exactly one backup copy is written beside it.
        Assert.Single(Directory.GetFiles(BoardRoot, "board.json.unlesbar-*.bak"));
    }

    [Fact]
    public void A_saved_board_loads_back_with_tasks_criteria_and_projects()
    {
        var board = BoardStore.LoadBoard();
        var task = Task("t1", BoardStatuses.InProgress, DateTime.UtcNow);
        task.Constraints = "nur lesen";
        task.AcceptanceCriteria.Add(new TaskAcceptanceCriterion { Label = "Build grün", Required = true, Completed = true });
        task.Log.Add("angelegt");
        board.Tasks.Add(task);
        // Projects[0] exists because loading a fresh root seeds the catalogue projects.
        board.Projects[0].FolderPath = Root;
        BoardStore.SaveBoard(board);

        var loaded = BoardStore.LoadBoard();

        var back = Assert.Single(loaded.Tasks);
        Assert.Equal(("t1", "General", BoardStatuses.InProgress, 3, "nur lesen"), (back.Id, back.Project, back.Status, back.Priority, back.Constraints));
        var criterion = Assert.Single(back.AcceptanceCriteria);
        Assert.Equal(("Build grün", true, true), (criterion.Label, criterion.Required, criterion.Completed));
        Assert.Equal(["angelegt"], back.Log);
        Assert.Equal(Root, loaded.Projects[0].FolderPath);
        // The stored JSON uses camel-case property names.
        Assert.Contains("\"acceptanceCriteria\"", File.ReadAllText(BoardStore.BoardPath));
    }

    [Fact]
    public void A_legacy_task_with_only_projectId_gets_its_project()
    {
        Directory.CreateDirectory(BoardRoot);
        // projectId is given in lower case, beside an unknown extra field.
        File.WriteAllText(BoardStore.BoardPath, """
            { "version": 1, "projects": [ { "id": "GewA", "name": "GewA" } ],
              "tasks": [ { "id": "alt", "title": "Alt", "status": "ready", "projectId": "gewa", "extra": 7 } ] }
            """);

        var board = BoardStore.LoadBoard();

        var task = Assert.Single(board.Tasks);
        // gewa must resolve to the catalogue id GewA, which differs only in case.
        Assert.Equal("GewA", task.Project);
        // The unknown field is kept in ExtensionData with its value.
        Assert.Equal(7, task.ExtensionData!["extra"].GetInt32());
    }

    [Fact]
    public void A_fresh_root_gets_a_board_with_the_catalogue_projects()
    {
        var board = BoardStore.LoadBoard();

        Assert.True(File.Exists(BoardStore.BoardPath));
        Assert.Equal(BoardProjects.All, board.Projects.Select(p => p.Id));
        using var json = JsonDocument.Parse(File.ReadAllText(BoardStore.BoardPath));
        // The written file itself, not only the returned object, holds every catalogue project.
        Assert.Equal(BoardProjects.All.Length, json.RootElement.GetProperty("projects").GetArrayLength());
    }

    [Fact]
    public void ProjectScanner_finds_the_newest_file_and_skips_build_folders()
    {
        var folder = Path.Combine(Root, "projekt");
        Directory.CreateDirectory(Path.Combine(folder, "src"));
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        // The dates are set explicitly: alt.txt is 3 days old, src/neu.cs 1 day, and bin/build.dll
        // is the newest, so neu.cs can win only if bin is skipped.
        File.WriteAllText(Path.Combine(folder, "alt.txt"), "");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "alt.txt"), DateTime.UtcNow.AddDays(-3));
        File.WriteAllText(Path.Combine(folder, "src", "neu.cs"), "");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "src", "neu.cs"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllText(Path.Combine(folder, "bin", "build.dll"), "");
        var projects = new List<ProjectOverview>
        {
            new() { Id = "p", FolderPath = folder },
            new() { Id = "fehlt", FolderPath = Path.Combine(Root, "gibt-es-nicht") }
        };

        var results = ProjectScanner.ScanLastEdited(projects);

        // The reported file path is relative to the project folder.
        Assert.Equal(Path.Combine("src", "neu.cs"), results[0].LastEditedFile);
        // A missing folder yields no date rather than an exception.
        Assert.Null(results[1].LastEditedUtc);
        // RefreshLastEdited writes the scan result back onto the project objects themselves.
        ProjectScanner.RefreshLastEdited(projects);
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(folder, "src", "neu.cs")), projects[0].LastEditedUtc);
    }
}
