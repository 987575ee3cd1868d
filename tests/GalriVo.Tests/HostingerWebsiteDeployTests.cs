/*
 * Tests the website deploy against two local folders: "site" is the local copy and "server" plays
 * the remote target. The ssh stub in stubs/ssh is put first on PATH, and a settings file in
 * BoardRoot points at the key, source, site and remote folders. The constructor builds the same
 * starting state for each test. The site has two new files, one changed file and one identical
 * file, plus a shop config that differs from the server's. Each test calls the compare, upload,
 * sync, setup or full workflow and checks messages, logs and the server folder.
 */
using System.Text.Json;
using GalriVo.Services;
using ShopAdminZugang;

namespace GalriVo.Tests;

/// <summary>
/// The deploy against a local folder acting as the server, through the ssh stand-in in
/// stubs/ssh, found on PATH as the program finds ssh.
/// </summary>
public class HostingerWebsiteDeployTests : TestRoot
{
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    private string Site => Path.Combine(Root, "site");
    private string Server => Path.Combine(Root, "server");
    private string Source => Path.Combine(Root, "source");
    private string Key => Path.Combine(Root, "id_test");

    public HostingerWebsiteDeployTests()
    {
        var stubs = AppContext.BaseDirectory;
        // Climbs from the test binaries until a parent holds stubs/ssh.
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "ssh")))
            stubs = Path.GetDirectoryName(stubs)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "ssh") + Path.PathSeparator + _path);

        Write(Site, "index.html", "<h1>neu</h1>");
        Write(Site, "img/logo.svg", "<svg/>");
        Write(Site, "css/site.css", "body{color:red}");
        Write(Site, "impressum.html", "gleich");
        // The local shop config differs from the server copy. Compare must not list it and upload
        // must not send it.
        Write(Site, "shop/config.php", "<?php // lokal");
        Write(Server, "css/site.css", "body{color:blue}");
        Write(Server, "impressum.html", "gleich");
        Write(Server, "shop/config.php", "<?php // Server mit Passwort-Hash");
        // Only the key file's existence matters here. One test deletes it to exercise the
        // missing-key path.
        File.WriteAllText(Key, "Testschlüssel");
        // The settings are serialized from an anonymous object with lower-camel property names.
        Write(BoardRoot, HostingerDeploySettings.FileName, JsonSerializer.Serialize(new
        {
            host = "127.0.0.1", port = "22", user = "tester", keyPath = Key,
            sourceFolder = Source, siteFolder = Site, remoteFolder = Server
        }));
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        base.Dispose();
    }

    private static void Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private string OnServer(string relative) => File.ReadAllText(Path.Combine(Server, relative));

    [Fact]
    public void Compare_lists_new_and_changed_files_and_upload_sends_them_but_not_the_shop_config()
    {
        var compare = HostingerWebsiteDeployService.RunCompare();

        Assert.True(compare.Success, compare.Message);
        // The counts come from the setup: index.html and img/logo.svg are new and css/site.css is
        // changed. impressum.html is identical and shop/config.php is excluded, so neither is
        // counted.
        Assert.Equal("Vergleich: 2 neu, 1 geändert — „Upload“ lädt sie hoch.", compare.Message);
        // The log lists one line per file, ordered by relative path.
        Assert.Equal(["geändert: css/site.css", "neu: img/logo.svg", "neu: index.html"], compare.Log.Split('\n'));
        // Compare only reports; the server copy still has the old stylesheet.
        Assert.Equal("body{color:blue}", OnServer("css/site.css"));

        var upload = HostingerWebsiteDeployService.RunUpload();

        Assert.True(upload.Success, upload.Message);
        Assert.Equal("body{color:red}", OnServer("css/site.css"));
        Assert.Equal("<svg/>", OnServer("img/logo.svg"));
        Assert.Equal("<h1>neu</h1>", OnServer("index.html"));
        // The server's shop config survives the upload untouched.
        Assert.Equal("<?php // Server mit Passwort-Hash", OnServer("shop/config.php"));
        var again = HostingerWebsiteDeployService.RunCompare();
        // After the upload a new compare finds no differences and returns an empty log.
        Assert.Equal(("Vergleich: Server ist aktuell.", ""), (again.Message, again.Log));
    }

    [Fact]
    public void Without_the_key_the_server_steps_fail_with_the_key_message_and_touch_nothing()
    {
        File.Delete(Key);

        Assert.False(HostingerWebsiteDeployService.HasPrivateKey);
        // Setup, compare and upload all need the key, and each must fail the same way.
        foreach (var step in new Func<HostingerDeployStepResult>[]
                 {
                     HostingerWebsiteDeployService.ApplySetup,
                     HostingerWebsiteDeployService.RunCompare,
                     HostingerWebsiteDeployService.RunUpload
                 })
        {
            var result = step();
            Assert.False(result.Success);
            // The message is the shared missing-key text, then a newline, then the configured key
            // path.
            Assert.Equal(ServerPasswort.Meldung("kein_schluessel") + "\n" + Key, result.Message);
        }
        // None of the failed steps reached the server folder.
        Assert.Equal("body{color:blue}", OnServer("css/site.css"));
    }

    [Fact]
    public void The_full_workflow_syncs_the_source_into_the_site_and_uploads_it()
    {
        Write(Source, "blog/eintrag.html", "<p>Eintrag</p>");
        // This file matches the site copy, so the sync must not count it as taken over.
        Write(Source, "impressum.html", "gleich");
        // Setup has to succeed, with the key present, before the full workflow runs.
        Assert.True(HostingerWebsiteDeployService.ApplySetup().Success);

        var result = HostingerWebsiteDeployService.RunFullWorkflow();

        Assert.True(result.Success, result.Message);
        Assert.Equal("<p>Eintrag</p>", File.ReadAllText(Path.Combine(Site, "blog", "eintrag.html")));
        Assert.Equal("<p>Eintrag</p>", OnServer("blog/eintrag.html"));
        // The full workflow's message ends with the sync summary: one file taken over from the
        // source folder.
        Assert.EndsWith("Sync: 1 Dateien aus " + Source + " übernommen.", result.Message);
        Assert.Contains("übernommen: blog/eintrag.html", result.Log);
    }

    [Fact]
    public void Sync_without_the_source_folder_fails_and_names_the_setting()
    {
        // The configured source folder was never created in this test, so the sync fails and names
        // the setting to fill in.
        var result = HostingerWebsiteDeployService.RunSync();

        Assert.False(result.Success);
        Assert.Contains("unter sourceFolder eintragen", result.Message);
    }
}
