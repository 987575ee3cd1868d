/*
 * Runs the mail code against an IMAP server on localhost. Port, user and password come from
 * environment variables, with defaults. Before every test, including those that never touch the
 * server, xUnit calls InitializeAsync: it opens an admin connection and empties Inbox, Sent and
 * Trash. Server tests append crafted messages through that connection and then go through
 * ImapMailSource, MailInboxLogic and MailItemViewModel as the app does. The store tests use only
 * files under Root and check that a save never replaces a file it could not read.
 */
using GalriVo.Models;
using GalriVo.Services;
using GalriVo.ViewModels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace GalriVo.Tests;

/// <summary>
/// Runs against the dovecot that tests/GalriVo.Tests/mail/dovecot-setup.sh starts on localhost
/// (.ci/run calls it). Each test empties the mailbox and appends its own mails.
/// </summary>
public class MailTests : TestRoot, IAsyncLifetime
{
    /// <summary>
    /// Authentication-Results headers count only when they start with this id, because the account
    /// lists it in TrustedAuthServIds.
    /// </summary>
    private const string TrustedAuthServId = "mx.galrivo.test";
    /// <summary>
    /// A non-numeric port variable makes the type initializer throw, failing every test in the
    /// class.
    /// </summary>
    private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("GALRIVO_TEST_IMAP_PORT") ?? "10993");
    private static readonly string User = Environment.GetEnvironmentVariable("GALRIVO_TEST_IMAP_USER") ?? "postfach@galrivo.test";
    private static readonly string Password = Environment.GetEnvironmentVariable("GALRIVO_TEST_IMAP_PASSWORD") ?? "galrivo-test-kennwort";

    private readonly ImapMailSource _source = new();
    /// <summary>
    /// The account has no password; each source call receives Password separately.
    /// </summary>
    private readonly MailAccountSettings _account = new()
    {
        DisplayName = "Testpostfach",
        Server = "localhost",
        Port = Port,
        UserName = User,
        TrustedAuthServIds = [TrustedAuthServId],
    };
    /// <summary>
    /// The admin connection, kept apart from the source under test, is used only to prepare and
    /// inspect folders.
    /// </summary>
    private ImapClient _server = null!;

    public async Task InitializeAsync()
    {
        _server = new ImapClient();
        try
        {
            // SslOnConnect means TLS from the first byte on the given port. Any connect or login
            // failure is rethrown with a setup hint.
            await _server.ConnectAsync("localhost", Port, SecureSocketOptions.SslOnConnect);
            await _server.AuthenticateAsync(User, Password);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Test-Mailserver auf localhost:{Port} nicht erreichbar: tests/GalriVo.Tests/mail/dovecot-setup.sh als root ausführen.", ex);
        }

        // Each folder's messages are flagged deleted and expunged, so every test starts with empty
        // folders.
        foreach (var folder in new[] { _server.Inbox, Sent, Trash })
        {
            await folder.OpenAsync(FolderAccess.ReadWrite);
            var all = await folder.SearchAsync(SearchQuery.All);
            if (all.Count > 0)
            {
                // Flagging and expunging is skipped for a folder with no messages.
                await folder.AddFlagsAsync(all, MessageFlags.Deleted, true);
                await folder.ExpungeAsync();
            }
        }
    }

    public async Task DisposeAsync()
    {
        await _server.DisconnectAsync(true);
        _server.Dispose();
    }

    /// <summary>
    /// Sent and Trash are found by special-use role; the null-forgiving operator assumes the server
    /// advertises both.
    /// </summary>
    private IMailFolder Sent => _server.GetFolder(SpecialFolder.Sent)!;
    private IMailFolder Trash => _server.GetFolder(SpecialFolder.Trash)!;

    private static MimeMessage Message(string from, string subject, int daysAgo, string body = "Hallo", params (string Name, string Value)[] headers)
    {
        // The Date is shifted by daysAgo, so a 40-day-old mail falls into the archive range and
        // the newer ones into the recent range.
        var message = new MimeMessage { Subject = subject, Date = DateTimeOffset.Now.AddDays(-daysAgo) };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(User));
        // Each mail gets a fresh Message-ID, which is how the tests find mails again after
        // fetching.
        message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("galrivo.test");
        foreach (var (name, value) in headers)
        {
            message.Headers.Add(name, value);
        }

        message.Body = new TextPart("plain") { Text = body };
        return message;
    }

    private static async Task<string> Append(IMailFolder folder, MimeMessage message)
    {
        // The header date is also used as the server's internal date, so both agree on the mail's
        // age.
        await folder.AppendAsync(new AppendRequest(message, MessageFlags.None, message.Date));
        return message.MessageId!;
    }

    /// <summary>
    /// Returns the Message-IDs in the folder and skips the fetch when the search is empty. Opening
    /// the folder changes which folder the admin connection has selected.
    /// </summary>
    private async Task<List<string>> MessageIdsIn(IMailFolder folder)
    {
        await folder.OpenAsync(FolderAccess.ReadOnly);
        var all = await folder.SearchAsync(SearchQuery.All);
        var summaries = all.Count == 0 ? [] : await folder.FetchAsync(all, MessageSummaryItems.Envelope);
        return summaries.Select(s => s.Envelope!.MessageId!).ToList();
    }

    /// <summary>
    /// Single throws when the id is missing or matches more than one item.
    /// </summary>
    private static MailKind KindOf(IEnumerable<ClassifiedMailItem> items, string messageId) =>
        items.Single(i => i.Mail.MessageId == messageId).Classification.Kind;

    [Fact]
    public async Task Inbox_job_sorts_authenticated_mail_into_wichtig_and_bulk_mail_out()
    {
        var rechnung = await Append(_server.Inbox, Message("Stadtwerke Nord <rechnung@stadtwerke.example>", "Ihre Rechnung für März", 1,
            "Der Rechnungsbetrag von 42 Euro wird abgebucht.",
            ("Authentication-Results", $"{TrustedAuthServId}; dkim=pass header.d=stadtwerke.example; dmarc=pass")));
        // DKIM and DMARC pass here, but the header comes from an untrusted server id, so it should
        // not make the mail important.
        var fremdePruefung = await Append(_server.Inbox, Message("Strom Direkt <rechnung@strom.example>", "Ihre Rechnung", 2, "Bitte zahlen.",
            ("Authentication-Results", "mx.fremd.example; dkim=pass header.d=strom.example; dmarc=pass")));
        var newsletter = await Append(_server.Inbox, Message("Shop Aktuell <news@shop.example>", "Neues im Shop", 3, "Alles neu.",
            ("List-Unsubscribe", "<mailto:abmelden@shop.example>")));
        var alt = await Append(_server.Inbox, Message("Versicherung Süd <service@versicherung.example>", "Ihre Kündigung", 40, "Bestätigt.",
            ("Authentication-Results", $"{TrustedAuthServId}; dmarc=pass")));
        var filter = new MailFilterSettings();
        Func<IReadOnlyList<MailHeaderInfo>, Func<MailHeaderInfo, bool>> previewNeed = h => MailInboxLogic.BuildPreviewNeedSelector(h, filter);

        // The selector decides which mails get a body preview fetched. The newsletter ends up with
        // an empty preview, while the archived mail gets its text.
        var recent = await _source.FetchInboxAsync(_account, Password, previewNeedFactory: previewNeed);
        var archive = await _source.FetchInboxArchiveAsync(_account, Password, previewNeedFactory: previewNeed);

        // The three recent mails are expected in this order, and only the 40-day-old mail lands in
        // the archive.
        Assert.Equal([newsletter, fremdePruefung, rechnung], recent.Select(m => m.MessageId));
        Assert.Equal([alt], archive.Select(m => m.MessageId));
        Assert.Equal("Bestätigt.", archive.Single().Preview);
        var items = MailInboxLogic.MergeRecentAndArchive(recent, archive, filter);
        MailInboxLogic.Partition(items, out var wichtig, out var unsicher, out var aussortiert);
        // The trusted invoice and the old trusted cancellation are both wichtig; IsArchiveRange
        // tells which one came from the archive fetch.
        Assert.Equal([rechnung, alt], wichtig.Select(i => i.Mail.MessageId));
        Assert.Equal([false, true], wichtig.Select(i => i.IsArchiveRange));
        // The mail vouched for only by an untrusted server id ends up unsicher.
        Assert.Equal([fremdePruefung], unsicher.Select(i => i.Mail.MessageId));
        // The List-Unsubscribe header sorts the newsletter out and gives it the kind Newsletter.
        Assert.Equal([newsletter], aussortiert.Select(i => i.Mail.MessageId));
        Assert.Equal(MailKind.Newsletter, KindOf(items, newsletter));

        var row = new MailItemViewModel(wichtig[0].Mail, wichtig[0].Classification, _account.DisplayName, false, false, false);
        // The sender name is the display part of the From address, and the preview is the fetched
        // body text.
        Assert.Equal(("Stadtwerke Nord", "Der Rechnungsbetrag von 42 Euro wird abgebucht."), (row.SenderName, row.Preview));
        Assert.True(row.ShowSenderActions);
        Assert.Contains("Echtheit des Absenders wurde bestätigt", row.ReasonsText);
        Assert.Equal("", recent.Single(m => m.MessageId == newsletter).Preview);
    }

    [Fact]
    public async Task Sent_folder_recipients_are_read_and_make_their_mail_a_known_contact()
    {
        var gesendet = Message(User, "Treffen am Freitag", 2);
        gesendet.To.Clear();
        gesendet.To.Add(MailboxAddress.Parse("anna@beispiel.example"));
        gesendet.To.Add(MailboxAddress.Parse("ben@beispiel.example"));
        gesendet.Cc.Add(MailboxAddress.Parse("carla@beispiel.example"));
        await Append(Sent, gesendet);
        var antwort = await Append(_server.Inbox, Message("Anna <anna@beispiel.example>", "Re: Treffen am Freitag", 1));

        var sent = Assert.Single(await _source.FetchSentAsync(_account, Password));
        var recipients = await _source.FetchSentRecipientsAsync(_account, Password);

        // The classification is built by hand because only the sent-row display is checked here.
        var sentRow = new MailItemViewModel(sent, new MailClassification(MailVerdict.Unsicher, MailKind.Unbekannt, MailAuthResult.Unbekannt, []),
            _account.DisplayName, true, false, false);
        // To and Cc hold three addresses, yet the line shows the first To address and "+1".
        Assert.Equal("An: anna@beispiel.example +1", sentRow.SentToLine);
        Assert.False(sentRow.ShowSenderActions);
        // The recipients come from both To and Cc, and are sorted before comparing.
        Assert.Equal(["anna@beispiel.example", "ben@beispiel.example", "carla@beispiel.example"], recipients.Order());

        var inbox = await _source.FetchInboxAsync(_account, Password);
        var filter = new MailFilterSettings();
        // With an empty filter, Anna's reply is unsicher.
        Assert.Equal(MailVerdict.Unsicher, MailInboxLogic.ClassifyAll(inbox, filter).Single().Classification.Verdict);
        filter.KnownContacts.UnionWith(recipients);
        var known = MailInboxLogic.ClassifyAll(inbox, filter);
        // Adding the sent recipients as known contacts turns the same reply into wichtig with kind
        // BekannterKontakt.
        Assert.Equal((MailVerdict.Wichtig, MailKind.BekannterKontakt), (known.Single().Classification.Verdict, KindOf(known, antwort)));
    }

    [Fact]
    public async Task Move_to_trash_moves_exactly_the_chosen_mail_and_refuses_a_changed_one()
    {
        var gewaehlt = await Append(_server.Inbox, Message("Anna Berg <anna@beispiel.example>", "Erste", 1));
        var markiert = await Append(_server.Inbox, Message("Ben Kurz <ben@beispiel.example>", "Zweite", 2));
        var entfernt = await Append(_server.Inbox, Message("Carla Moos <carla@beispiel.example>", "Dritte", 3));
        var headers = await _source.FetchInboxAsync(_account, Password);
        // The key ties a mail to its folder, UID and UID validity, as they were when the headers
        // were fetched.
        MailMessageKey KeyOf(string id)
        {
            var h = headers.Single(m => m.MessageId == id);
            return new MailMessageKey(h.ImapFolder, h.ImapUid, h.UidValidity);
        }

        // Another client's \Deleted mark must survive the move: no expunge of the whole folder.
        await _server.Inbox.OpenAsync(FolderAccess.ReadWrite);
        // The flag is set without expunging, so "markiert" must still be in the inbox after the
        // move.
        await _server.Inbox.AddFlagsAsync(await _server.Inbox.SearchAsync(SearchQuery.HeaderContains("Message-ID", markiert)), MessageFlags.Deleted, true);

        await _source.MoveToTrashAsync(_account, Password, KeyOf(gewaehlt), gewaehlt, CancellationToken.None);

        // Only the chosen mail reaches Trash.
        Assert.Equal([gewaehlt], await MessageIdsIn(Trash));
        Assert.Equal([markiert, entfernt], await MessageIdsIn(_server.Inbox));

        await _server.Inbox.OpenAsync(FolderAccess.ReadWrite);
        await _server.Inbox.AddFlagsAsync(await _server.Inbox.SearchAsync(SearchQuery.HeaderContains("Message-ID", entfernt)), MessageFlags.Deleted, true);
        // The expunge removes "entfernt", so the key fetched earlier no longer matches any mail on
        // the server.
        await _server.Inbox.ExpungeAsync();
        // Moving a mail whose key no longer matches throws MailTrashException and leaves Trash as
        // it was.
        var refused = await Assert.ThrowsAsync<MailTrashException>(() =>
            _source.MoveToTrashAsync(_account, Password, KeyOf(entfernt), entfernt, CancellationToken.None));
        Assert.StartsWith("Die Mail hat sich auf dem Server geändert", refused.Message);
        Assert.Equal([gewaehlt], await MessageIdsIn(Trash));
    }

    /// <summary>
    /// Builds header info directly, with no server: a newsletter with List-Unsubscribe and a DMARC
    /// pass from the trusted server id.
    /// </summary>
    private static MailHeaderInfo Newsletter() => new(
        "konto", "<n1@shop.example>", "news@shop.example", "Shop Aktuell", "", ["postfach@galrivo.test"], "Neues im Shop",
        DateTimeOffset.Now, "", new Dictionary<string, IReadOnlyList<string>>
        {
            ["List-Unsubscribe"] = ["<mailto:abmelden@shop.example>"],
            ["Authentication-Results"] = [$"{TrustedAuthServId}; dmarc=pass"],
        },
        new HashSet<string>(), new HashSet<string> { TrustedAuthServId });

    [Fact]
    public void Allowed_and_blocked_senders_saved_by_the_store_change_the_next_classification()
    {
        var folder = Path.Combine(Root, "mail");
        var mail = Newsletter();
        var filter = new MailAccountStore(folder).Load().Filter;
        // A store loaded from a folder with no files gives the default filter, which sorts this
        // newsletter out.
        Assert.Equal(MailVerdict.Aussortiert, MailClassifier.Classify(mail, filter).Verdict);
        // "Transaktion" is no "Aktion": an authenticated payment notice stays important.
        Assert.Equal(MailVerdict.Wichtig, MailClassifier.Classify(mail with { Subject = "Zahlung zu Ihrer Transaktion" }, filter).Verdict);

        // Each save is reloaded through a new store, so the change has to survive the file and not
        // just the object in memory.
        filter.TrustedSenders.Add(new TrustedSenderEntry(mail.FromAddress, "Manuell freigegeben", true));
        new MailAccountStore(folder).SaveFilter(filter);
        var allowed = new MailAccountStore(folder).Load().Filter;
        Assert.Equal(MailVerdict.Wichtig, MailClassifier.Classify(mail, allowed).Verdict);

        allowed.TrustedSenders.Clear();
        // The block entry names the sender's domain, and that is enough to sort the mail out
        // again.
        allowed.BlockedSenders.Add(new BlockedSenderEntry("shop.example", "Manuell gesperrt"));
        new MailAccountStore(folder).SaveFilter(allowed);
        var blocked = MailClassifier.Classify(mail, new MailAccountStore(folder).Load().Filter);
        Assert.Equal(MailVerdict.Aussortiert, blocked.Verdict);
        // The block is the only reason given, and its label is included in it.
        Assert.Contains("Sperrliste (Manuell gesperrt)", Assert.Single(blocked.Reasons));
    }

    [Fact]
    public void A_password_file_locked_at_the_next_save_is_not_replaced()
    {
        var store = new MailAccountStore(Path.Combine(Root, "mail"));
        Directory.CreateDirectory(Path.GetDirectoryName(store.PasswordsPath)!);
        // The file is seeded with two accounts; the first SetPassword shows that a readable file
        // can be saved.
        File.WriteAllText(store.PasswordsPath, "{ \"passwords\": { \"konto-a\": \"QUJD\", \"konto-b\": \"REVG\" } }");
        store.SetPassword("konto-b", null);

        // FileShare.None locks the file for as long as the using block lasts, so the next save
        // cannot read it and must throw rather than overwrite.
        using (new FileStream(store.PasswordsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<MailStoreFileCorruptException>(() => store.SetPassword("konto-c", null));

        // The earlier entry is still in the file, so the failed save replaced nothing.
        Assert.Contains("konto-a", File.ReadAllText(store.PasswordsPath));
    }

    [Fact]
    public void An_unreadable_filter_file_blocks_saving_and_stays_as_it_is()
    {
        var store = new MailAccountStore(Path.Combine(Root, "mail"));
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilterPath)!);
        File.WriteAllText(store.FilterPath, "{ kaputt");

        // Load reports the broken JSON in LoadMessage instead of throwing.
        var snapshot = store.Load();
        var refused = Assert.Throws<MailStoreFileCorruptException>(() => store.SaveFilter(snapshot.Filter));
        // A fresh store that never loaded refuses the save as well, with the same message naming
        // the filter path.
        var withoutLoad = Assert.Throws<MailStoreFileCorruptException>(() =>
            new MailAccountStore(Path.Combine(Root, "mail")).SaveFilter(new MailFilterSettings()));

        Assert.Contains("ungültiges JSON", snapshot.LoadMessage);
        Assert.Contains(store.FilterPath, refused.Message);
        Assert.Equal(refused.Message, withoutLoad.Message);
        // The broken file is left exactly as it was.
        Assert.Equal("{ kaputt", File.ReadAllText(store.FilterPath));
    }
}
