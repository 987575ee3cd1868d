/*
 * Tests for the transcript archive, the Whisper run, the agent prompts, the stored list of open
 * details and read-aloud. Each test works on the folders that the shared `TestRoot` base provides.
 * Pasted entries are saved through `SavePasted`. The Whisper test copies a stub script next to the
 * test binaries and points it at a media folder. Tests that leave files outside those folders
 * remove them themselves: `Dispose` clears the Whisper output folder, and the read-aloud test
 * deletes its script folder in `finally`.
 */
using System.Text.Json.Nodes;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.Tests;

public class TranscriptToolsTests : TestRoot
{
    public override void Dispose()
    {
        // The Whisper output folder lies in the home folder that all tests share.
        if (Directory.Exists(YouTubeTranscriptService.OutputDirectory))
            Directory.Delete(YouTubeTranscriptService.OutputDirectory, true);
        // The Whisper output folder is deleted first and the shared cleanup runs last.
        base.Dispose();
    }

    /// <summary>
    /// A pasted transcript uses a fixed link, language "de", the YouTubeOriginal source and model
    /// "original", and gets a null source file path because no Whisper file backs it.
    /// </summary>
    private static YouTubeTranscriptArchiveEntry SavePasted(string title, string body) =>
        YouTubeTranscriptArchiveService.Save(title, "https://youtu.be/abc", "de",
            YouTubeTranscriptSources.YouTubeOriginal, "original", body, null);

    [Fact]
    public void Pasted_transcripts_are_archived_newest_first_and_deleted_with_their_text()
    {
        var first = SavePasted("Erstes", "Text eins");
        var second = SavePasted("Zweites", "Text zwei");

        var entries = YouTubeTranscriptArchiveService.LoadEntries();
        // The entry saved second is listed first, so `LoadEntries` orders entries newest first.
        Assert.Equal([second.Id, first.Id], entries.Select(e => e.Id));
        Assert.Equal("Text zwei", YouTubeTranscriptArchiveService.ReadBody(entries[0]));

        Assert.True(YouTubeTranscriptArchiveService.Delete(second.Id));
        // Deleting an id that is already gone returns false and does not throw.
        Assert.False(YouTubeTranscriptArchiveService.Delete(second.Id));
        Assert.Equal([first.Id], YouTubeTranscriptArchiveService.LoadEntries().Select(e => e.Id));
        // Reading the body of a deleted entry gives null and does not throw.
        Assert.Null(YouTubeTranscriptArchiveService.ReadBody(second));
        // The archive root is expected to hold exactly two files after the delete, so the deleted
        // entry's text file does not stay behind.
        Assert.Equal(2, Directory.GetFiles(YouTubeTranscriptArchiveService.ArchiveRoot).Length);
    }

    [Fact]
    public void A_broken_index_loads_as_an_empty_archive()
    {
        Directory.CreateDirectory(YouTubeTranscriptArchiveService.ArchiveRoot);
        // The index holds malformed JSON, and `LoadEntries` must turn this into an empty list
        // instead of throwing.
        File.WriteAllText(YouTubeTranscriptArchiveService.IndexPath, "{ kaputt");

        Assert.Empty(YouTubeTranscriptArchiveService.LoadEntries());
    }

    [Fact]
    public void Seeding_adopts_whisper_files_only_into_an_empty_archive()
    {
        Directory.CreateDirectory(YouTubeTranscriptService.OutputDirectory);
        File.WriteAllText(Path.Combine(YouTubeTranscriptService.OutputDirectory, "vortrag.txt"), "Gesprochener Text");

        // Seeding runs twice. Since it only adopts files while the archive is empty, the second
        // call must add nothing, and exactly one entry is expected.
        YouTubeTranscriptArchiveService.EnsureSeedFromDiskIfEmpty();
        YouTubeTranscriptArchiveService.EnsureSeedFromDiskIfEmpty();

        var entry = Assert.Single(YouTubeTranscriptArchiveService.LoadEntries());
        // The title is the Whisper file name without its extension, and the source is Whisper.
        Assert.Equal(("vortrag", YouTubeTranscriptSources.Whisper), (entry.Title, entry.Source));
        Assert.Equal("Gesprochener Text", YouTubeTranscriptArchiveService.ReadBody(entry));
    }

    [Fact]
    public void Legacy_entries_without_source_or_id_become_whisper_entries_with_an_id()
    {
        Directory.CreateDirectory(YouTubeTranscriptArchiveService.ArchiveRoot);
        File.WriteAllText(YouTubeTranscriptArchiveService.IndexPath,
            """{ "entries": [ { "title": "Alt", "model": " Base ", "createdUtc": "2024-03-05T13:30:00Z" } ] }""");

        YouTubeTranscriptArchiveService.MigrateLegacyEntries();

        var entry = Assert.Single(YouTubeTranscriptArchiveService.LoadEntries());
        // Migration fills in Whisper as the source and trims and lowercases the model, so " Base "
        // becomes "base".
        Assert.Equal((YouTubeTranscriptSources.Whisper, "base"), (entry.Source, entry.Model));
        // The new id starts with `createdUtc` formatted as year, month and day, a dash, then hour,
        // minute and second, followed by a further suffix.
        Assert.StartsWith("20240305-133000-", entry.Id);
    }

    [Fact]
    public async Task Whisper_run_through_the_script_yields_the_transcript_that_is_then_archived()
    {
        // The stub script is copied into tools/transskript under the test's base directory.
        // `RepositoryRoot` finds it by walking up to the folder that holds "stubs".
        var scriptDir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "tools", "transskript")).FullName;
        File.Copy(Path.Combine(RepositoryRoot(), "stubs", "transskript", "youtube_transcript_tool.py"),
            Path.Combine(scriptDir, "youtube_transcript_tool.py"), true);
        var media = Directory.CreateDirectory(Path.Combine(Root, "media")).FullName;
        File.WriteAllText(Path.Combine(media, "vid42.txt"), "Erster Satz. Zweiter Satz!");
        // The environment variable tells the stub where the media text files lie. vid42.txt exists
        // there, and no file exists for the second video.
        Environment.SetEnvironmentVariable("TRANSSKRIPT_STUB_MEDIA", media);
        var lines = new List<string>();

        // Progress lines from the run are collected through `lines.Add`, so the test can check the
        // announcement line afterwards.
        var result = await YouTubeTranscriptService.RunAsync(
            "https://www.youtube.com/watch?v=vid42", "de", "Base", lines.Add, CancellationToken.None);
        // A run with no language, no model and an id that has no media file must fail.
        var missing = await YouTubeTranscriptService.RunAsync(
            "https://youtu.be/gibtsnicht", null, null, _ => { }, CancellationToken.None);

        // `result.Output` is passed as the assertion message, so a failed run shows what the
        // script printed.
        Assert.True(result.Ok, result.Output);
        Assert.Equal(Path.Combine(YouTubeTranscriptService.OutputDirectory, "vid42.txt"), result.TranscriptPath);
        // The expected preview puts each sentence of the media text on its own line, each ending
        // in "\n".
        Assert.Equal("Erster Satz.\nZweiter Satz!\n", result.Preview);
        Assert.Contains(">> Transkribiere mit Whisper Base (de) ...", lines);
        // An .srt file must sit beside the .txt transcript under the same name.
        Assert.True(File.Exists(Path.ChangeExtension(result.TranscriptPath, ".srt")));
        Assert.False(missing.Ok);

        // The transcript path is passed as the source file, and the stored entry must keep it as
        // `SourceFilePath`.
        var saved = YouTubeTranscriptArchiveService.Save("vid42", "https://www.youtube.com/watch?v=vid42", "de",
            YouTubeTranscriptSources.Whisper, "base", result.Preview, result.TranscriptPath);
        var entry = Assert.Single(YouTubeTranscriptArchiveService.LoadEntries());
        Assert.Equal((saved.Id, result.TranscriptPath), (entry.Id, entry.SourceFilePath));
        Assert.Equal(result.Preview, YouTubeTranscriptArchiveService.ReadBody(entry));
    }

    [Fact]
    public void Prompts_carry_transcript_and_instruction_and_the_attachment_path_is_stable()
    {
        var entry = SavePasted("Vortrag", "Inhalt des Vortrags");
        // The task only needs an id, project and title for `AgentDispatchService.BuildPrompt` to
        // build its header.
        var task = new AgentTask { Id = "2024-03-05-vortrag", Project = "Transskript", Title = "Vortrag auswerten" };

        var clipboard = YouTubeTranscriptAgentPromptBuilder.BuildClipboardPrompt(entry, "Inhalt des Vortrags");
        Assert.Contains("Inhalt des Vortrags", clipboard);
        // The clipboard prompt ends with an "## Aufgabe" section holding `DefaultInstruction`, and
        // its line breaks are "\r\n".
        Assert.EndsWith($"## Aufgabe\r\n{YouTubeTranscriptAgentPromptBuilder.DefaultInstruction}\r\n", clipboard);

        // Only the first line of the chat input, up to the first "\r", is checked, and it must not
        // count as a placeholder for the prompt compiler.
        var question = YouTubeTranscriptAgentPromptBuilder.BuildPromptChatInput(entry, "Inhalt des Vortrags").Split('\r')[0];
        Assert.False(PromptCompilerInputHelper.IsPlaceholderOrInvalid(question));

        var path = YouTubeTranscriptAgentPromptBuilder.SaveTranscriptAttachmentFile(entry, "Inhalt des Vortrags");
        // Saving the same entry and text twice returns the same path, so repeated dispatches reuse
        // one attachment file.
        Assert.Equal(path, YouTubeTranscriptAgentPromptBuilder.SaveTranscriptAttachmentFile(entry, "Inhalt des Vortrags"));
        Assert.Contains("Inhalt des Vortrags", File.ReadAllText(path));

        // The instruction has spaces around it on purpose. The dispatch prompt must show it
        // trimmed under "## Anweisung", start with the plain task prompt, name the attachment file
        // and end with the transcript.
        var dispatch = YouTubeTranscriptAgentPromptBuilder.BuildDispatchPrompt(task, entry, "Inhalt des Vortrags", " Nur Stichpunkte ", path);
        Assert.StartsWith(AgentDispatchService.BuildPrompt(task), dispatch);
        Assert.Contains("## Anweisung\r\nNur Stichpunkte\r\n", dispatch);
        Assert.Contains($"Datei: {path}", dispatch);
        Assert.EndsWith("Inhalt des Vortrags\r\n", dispatch);
    }

    [Fact]
    public void Offene_Angaben_save_a_changed_status_and_keep_unknown_fields()
    {
        Directory.CreateDirectory(BoardRoot);
        // The first item has a "quelle" field, which the model may not know. The second item has
        // no "hilfe" value.
        File.WriteAllText(OffeneAngabenStore.FilePath, """
            { "schema": 1, "angaben": [
              { "id": "a1", "gruppe": "Firma", "frage": "Steuernummer?", "status": "offen", "quelle": "web" },
              { "id": "a2", "gruppe": "Firma", "frage": "Bank?", "status": "offen" } ] }
            """);

        var doc = OffeneAngabenStore.Load();
        doc.Angaben[0].Status = OffeneAngabeStatus.Eingetragen;
        doc.Angaben[0].Wert = "12/345/67890 für Büro";
        OffeneAngabenStore.Save(doc);

        var back = OffeneAngabenStore.Load();
        // Both the new status and a value with slashes and an umlaut must come back unchanged
        // after saving and loading again.
        Assert.Equal((OffeneAngabeStatus.Eingetragen, "12/345/67890 für Büro"), (back.Angaben[0].Status, back.Angaben[0].Wert));
        Assert.Equal(OffeneAngabeStatus.Offen, back.Angaben[1].Status);
        var json = JsonNode.Parse(File.ReadAllText(OffeneAngabenStore.FilePath))!;
        Assert.Equal(1, (int)json["schema"]!);
        Assert.Equal("web", (string)json["angaben"]![0]!["quelle"]!);
        // Saving keeps "schema" and the unknown "quelle" field, and gives the second item no
        // non-null "hilfe".
        Assert.Null(json["angaben"]![1]!.AsObject()["hilfe"]);
    }

    [Fact]
    public void Missing_Offene_Angaben_file_throws_and_is_not_created()
    {
        // With no board folder, `Load` throws some `IOException`. With the folder but no file, it
        // throws `FileNotFoundException` and must not create the file.
        Assert.ThrowsAny<IOException>(() => OffeneAngabenStore.Load());
        Directory.CreateDirectory(BoardRoot);
        Assert.Throws<FileNotFoundException>(() => OffeneAngabenStore.Load());
        Assert.False(File.Exists(OffeneAngabenStore.FilePath));
    }

    private static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up one parent at a time until a folder containing "stubs" is found.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    [Fact]
    public async Task Read_aloud_refuses_empty_text_prefers_a_german_voice_and_reads_the_script_table()
    {
        // Text made only of spaces is refused before any voice or rate is used, with a fixed
        // German message.
        var empty = await TextToSpeechService.SynthesizeToWavAsync("   ", "", 0, CancellationToken.None);
        Assert.Equal((false, "Kein Text eingegeben."), (empty.Ok, empty.ErrorMessage));

        var voices = new[]
        {
            new TtsVoiceOption { VoiceName = "Zira", Culture = "en-US" },
            new TtsVoiceOption { VoiceName = "Hedda", Culture = "de-DE" }
        };
        // Of an en-US and a de-DE voice, the de-DE one is picked.
        Assert.Equal("Hedda", TextToSpeechService.PickDefaultGermanVoice(voices)?.VoiceName);

        // The explorer folder is a sibling of the app root, outside the test root, so `finally`
        // deletes it by hand.
        var explorer = Path.GetFullPath(Path.Combine(AppDiagnostics.AppRootDirectory, "..", "LorbeRoExplorer_V1"));
        var script = Path.Combine(explorer, "tools", "it", "sdk", "Video-Skript-30s.md");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        // A Markdown table with Zeit, Bild and Sprecher columns. The narration is taken from the
        // Sprecher column.
        File.WriteAllText(script,
            "| Zeit | Bild | Sprecher |\n|---|---|---|\n" +
            "| 0–5 s | Logo | \"Erster gesprochener Satz des Videos.\" |\n" +
            "| 5–8 s | Schnitt | Kurz. |\n" +
            "| 8–15 s | Konsole | Zweiter gesprochener Satz des Videos. |\n");
        try
        {
            Assert.Equal(script, TextToSpeechService.ResolveVideoScriptPath());
            // Header and separator rows give no text, quotes around a line are removed, the
            // "Kurz." row is left out, and the remaining lines are joined with a blank line.
            Assert.Equal("Erster gesprochener Satz des Videos.\n\nZweiter gesprochener Satz des Videos.",
                TextToSpeechService.LoadVideoItScriptNarration());
        }
        finally
        {
            Directory.Delete(explorer, true);
        }
    }
}
