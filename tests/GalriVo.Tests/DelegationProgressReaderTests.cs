/*
 * Reads a run ledger of timestamped lines and checks the snapshot that
 * DelegationProgressReader.Read builds from it. The snapshot counts rejected lines, lists runs
 * newest start first and derives each run's state from its later lines. A run's round count comes
 * from the log in its protocol folder. A second Read on the same file returns the same run object.
 */
using GalriVo.Services;

namespace GalriVo.Tests;

public class DelegationProgressReaderTests : TestRoot
{
    [Fact]
    public void The_ledger_gives_open_finished_and_blocked_runs()
    {
        var protocols = Directory.CreateDirectory(Path.Combine(Root, "protokolle")).FullName;
        // The log has two round markers, which should give the finished run's Round of 2, plus the
        // end and exit-code lines.
        File.WriteAllText(Path.Combine(protocols, "lauf.log"), "--- Runde 1\n--- Runde 2\nSKRIPTENDE\nEXITCODE=0\n");
        // Timestamps are local time cut to the minute, so each ledger line sits a given number of
        // minutes before now.
        string At(int minutesAgo) => DateTime.Now.AddMinutes(-minutesAgo).ToString("yyyy-MM-dd HH:mm");
        var ledger = Path.Combine(Root, "laufzettel.md");
        File.WriteAllLines(ledger,
        [
            "# Laufzettel",
            $"- {At(60)} | START | Shop | Cursor | Cursor composer/low, ReadOnly; Auftrag: Preise prüfen; Ort: kein Worktree; Protokolle {protocols}; Thread: th-2",
            $"- {At(20)} | START | Mail | Codex | Codex gpt-5/medium, Lesen; Auftrag: Postfach; Ort: kein Worktree; Thread: th-3",
            $"- {At(15)} | BLOCKER | Mail | Codex | Zugang fehlt; Thread: th-3",
            $"- {At(10)} | START | GewA | Codex | Codex gpt-5-high, Implement; Auftrag: Login reparieren; Ort: kein Worktree; Thread: th-1",
            $"- {At(8)} | START | GewA | Claude | Claude; Auftrag: ohne Ort",
            $"- {At(5)} | SCHRITT | GewA | Codex | Tests laufen; Thread: th-1",
            $"- {At(4)} | SCHRITT |  | Codex | Projekt fehlt",
            $"- {At(2)} | ENDE | Shop | Cursor | Exit 0; geänderte Dateien 3; Thread: th-2"
        ]);
        var reader = new DelegationProgressReader();

        var snapshot = reader.Read(ledger);

        // One line is counted as unreadable and one START as unidentified, and neither of them
        // adds to Errors.
        Assert.Equal((1, 1), (snapshot.UnreadableLines, snapshot.UnidentifiedStarts));
        Assert.Empty(snapshot.Errors);
        // The runs are sorted by start time, newest first: starts 8, 10, 20 and 60 minutes ago.
        // The START without a thread still yields a run.
        Assert.Equal(["ohne Ort", "Login reparieren", "Postfach", "Preise prüfen"], snapshot.Runs.Select(r => r.Assignment));
        var open = snapshot.Runs[1];
        // "gpt-5-high" is split into model "gpt-5" and level "high", and "Implement" is reported
        // as access kind "Schreiben".
        Assert.Equal((true, "läuft", "gpt-5", "high", "Schreiben"), (open.IsOpen, open.State, open.Model, open.Level, open.AccessKind));
        var blocked = snapshot.Runs[2];
        // A BLOCKER line after its START keeps the run open but switches its state to the warning
        // state "Blocker".
        Assert.Equal((true, "Blocker", true), (blocked.IsOpen, blocked.State, blocked.IsWarning));
        var finished = snapshot.Runs[3];
        // The ENDE line closes the run and supplies the exit code and changed-file count. The
        // round count is read from lauf.log in the folder named after "Protokolle".
        Assert.Equal((false, "fertig", 0, 3, 2), (finished.IsOpen, finished.State, finished.ExitCode, finished.ReportedChangedFileCount, finished.Round));
        Assert.Equal(Path.Combine(protocols, "lauf.log"), finished.LogPath);
        // A second read of the unchanged ledger returns the identical run instance, not an equal
        // copy.
        Assert.Same(finished, reader.Read(ledger).Runs[3]);
    }
}
