/*
 * Reads mail from an account over IMAP and builds `MailHeaderInfo` records for the inbox (recent
 * and archive windows) and the Sent folder. It also fetches the full text of one message, gathers
 * the addresses the account has sent to, and moves a message to Trash. Each public operation opens
 * its own session through `OpenSessionAsync`, works on one folder, and disposes the session when
 * it ends. Every other exception is turned by `MapException` into an `OperationCanceledException`
 * or an `InvalidOperationException` carrying a German user message; the trash move instead lets
 * its own `MailTrashException` through unchanged. Inbox fetches report progress first with bare
 * headers and then again as batches of text previews arrive.
 */
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using GalriVo.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace GalriVo.Services;

/// <summary>
/// Holds no instance state; besides static constants, each call creates, uses and releases its own
/// `ImapClient`, so calls do not share a connection.
/// </summary>
public sealed class ImapMailSource : IMailSource, IMailTrashSource
{
    /// <summary>
    /// `ExtractHeaders` keeps only header fields whose name matches one of these, compared without
    /// regard to case; all other fetched header fields are dropped.
    /// </summary>
    private static readonly string[] RequiredHeaderNames =
    {
        "Authentication-Results",
        "List-Unsubscribe",
        "List-Id",
        "Precedence",
        "Auto-Submitted"
    };

    /// <summary>
    /// Each name is searched separately as a Gmail raw `category:` query in
    /// `TryLoadGmailCategoryHintsAsync`, so four names means up to four extra searches per inbox
    /// fetch.
    /// </summary>
    private static readonly string[] GmailCategoryNames =
    {
        "promotions",
        "social",
        "updates",
        "forums"
    };

    /// <summary>
    /// Assigned to the client's `Timeout` in milliseconds (30000), so it applies to the client's
    /// operations generally, not only to the connect step.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Previews are loaded one at a time; after every 10 of them the inbox fetch reports progress
    /// and adds to the preview timing.
    /// </summary>
    private const int PreviewBatchSize = 10;
    /// <summary>
    /// Number of UIDs sent in one summary fetch during the archive scan; with the cap below that is
    /// at most 3000 / 250 = 12 fetches.
    /// </summary>
    private const int ArchiveBatchSize = 250;
    /// <summary>
    /// Upper bound on archive UIDs taken from the search result; the newest ones are kept.
    /// </summary>
    private const int ArchiveMaxExamined = 3000;
    /// <summary>
    /// Length limit handed only to the HTML-to-text conversion; plain-text bodies go through
    /// `TruncatePlainTextForMessage` instead.
    /// </summary>
    private const int MessageTextMaxLen = 200_000;

    /// <summary>
    /// Succeeds only if connect, login and a read-only open of INBOX all work; failures in the
    /// first two are already mapped inside `OpenSessionAsync`.
    /// </summary>
    public async Task TestConnectionAsync(MailAccountSettings account, string password, CancellationToken cancellationToken = default)
    {
        await using var session = await OpenSessionAsync(account, password, cancellationToken).ConfigureAwait(false);
        try
        {
            await session.Client.Inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw MapException(ex, account.Kind, cancellationToken);
        }
    }

    /// <summary>
    /// Searches INBOX for messages delivered in the last `sinceDays` days, keeps the `max` highest
    /// UIDs and returns their headers in descending UID order. Gmail category hints are attached,
    /// and previews are loaded only for the headers the factory's predicate selects.
    /// </summary>
    public async Task<IReadOnlyList<MailHeaderInfo>> FetchInboxAsync(
        MailAccountSettings account,
        string password,
        int sinceDays = 14,
        int max = 200,
        CancellationToken cancellationToken = default,
        IProgress<IReadOnlyList<MailHeaderInfo>>? progress = null,
        Func<IReadOnlyList<MailHeaderInfo>, Func<MailHeaderInfo, bool>>? previewNeedFactory = null,
        MailFetchTimingSession? timing = null)
    {
        // Declared outside the try so a failing `OpenSessionAsync` also reaches the catch (and
        // `CommitFailure`), while the finally disposes only a session that was really opened.
        ImapSession? session = null;
        try
        {
            // Already running when passed on, so the `Start` call inside `OpenSessionAsync`
            // changes nothing and `ConnectMs` counts from here.
            var connectTimer = System.Diagnostics.Stopwatch.StartNew();
            session = await OpenSessionAsync(account, password, cancellationToken, timing, connectTimer).ConfigureAwait(false);
            var client = session.Client;
            var inbox = client.Inbox;

            var openSw = System.Diagnostics.Stopwatch.StartNew();
            await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
            if (timing != null)
            {
                timing.OpenFolderMs = openSw.ElapsedMilliseconds;
            }

            // `sinceDays` is raised to at least 1: for example, 0 or -5 both search the last day,
            // and 14 searches from now minus 14 days.
            var since = DateTime.UtcNow.AddDays(-Math.Max(1, sinceDays));
            var query = SearchQuery.DeliveredAfter(since);

            var searchSw = System.Diagnostics.Stopwatch.StartNew();
            var uids = await inbox.SearchAsync(query, cancellationToken).ConfigureAwait(false);
            if (timing != null)
            {
                timing.SearchMs = searchSw.ElapsedMilliseconds;
            }

            // Even an empty result is reported once, so a progress listener always gets at least
            // one report.
            if (uids.Count == 0)
            {
                progress?.Report(Array.Empty<MailHeaderInfo>());
                return Array.Empty<MailHeaderInfo>();
            }

            // Highest UIDs first, which IMAP assigns in ascending arrival order within a folder;
            // with 350 matches and `max` 200, the 200 highest are fetched.
            var ordered = uids.OrderByDescending(u => u.Id).Take(max).ToList();
            var fetchRequest = BuildInboxFetchRequest();

            var headersSw = System.Diagnostics.Stopwatch.StartNew();
            var summaries = await inbox.FetchAsync(ordered, fetchRequest, cancellationToken).ConfigureAwait(false);
            // Keyed by UID so the loop below can follow the order of `ordered` whatever order the
            // server answers in.
            var summaryByUid = summaries.ToDictionary(s => s.UniqueId.Id);
            if (timing != null)
            {
                timing.HeadersMs = headersSw.ElapsedMilliseconds;
            }

            var gmailSw = System.Diagnostics.Stopwatch.StartNew();
            // Returns an empty map when the server lacks the Gmail extension, so other servers get
            // headers without category hints.
            var gmailCategories = await TryLoadGmailCategoryHintsAsync(client, since, cancellationToken).ConfigureAwait(false);
            if (timing != null)
            {
                timing.GmailCategoriesMs = gmailSw.ElapsedMilliseconds;
            }

            var pairs = new List<(MailHeaderInfo Header, IMessageSummary Summary)>();
            foreach (var uid in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A UID for which the server returned no summary is skipped, so the result can be
                // shorter than `ordered`.
                if (!summaryByUid.TryGetValue(uid.Id, out var summary))
                {
                    continue;
                }

                // The summary stays paired with its header because preview loading later needs the
                // summary's body part references by the same index.
                pairs.Add((BuildInboxHeader(account, inbox.FullName, inbox.UidValidity, summary, gmailCategories), summary));
            }

            var result = pairs.Select(p => p.Header).ToList();
            // First report carries headers with an empty `Preview`; `ToArray` hands out a
            // snapshot, so later replacements in `result` do not change what was already reported.
            progress?.Report(result.ToArray());

            // The factory sees the whole header list and returns a predicate; without a factory no
            // header is selected and no previews are loaded.
            var previewNeed = previewNeedFactory?.Invoke(result) ?? (static _ => false);
            var previewIndices = new List<int>();
            for (var i = 0; i < result.Count; i++)
            {
                if (previewNeed(result[i]))
                {
                    previewIndices.Add(i);
                }
            }

            // Walks the selected indices in slices of `PreviewBatchSize`: for 23 selected headers
            // the slices are 0–9, 10–19 and 20–22, giving three progress reports and
            // `PreviewCount` increments of 10, 10 and 3.
            for (var batchStart = 0; batchStart < previewIndices.Count; batchStart += PreviewBatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batchSw = System.Diagnostics.Stopwatch.StartNew();
                var end = Math.Min(batchStart + PreviewBatchSize, previewIndices.Count);
                for (var b = batchStart; b < end; b++)
                {
                    var index = previewIndices[b];
                    var summary = pairs[index].Summary;
                    var preview = await LoadPreviewAsync(inbox, summary, cancellationToken).ConfigureAwait(false);
                    // Headers are immutable records, so a copy with the preview replaces the entry
                    // in both `result` and `pairs` to keep the two lists in step.
                    var header = result[index] with { Preview = preview };
                    result[index] = header;
                    pairs[index] = (header, summary);
                }

                if (timing != null)
                {
                    timing.PreviewCount += end - batchStart;
                    timing.PreviewSumMs += batchSw.ElapsedMilliseconds;
                }

                progress?.Report(result.ToArray());
            }

            return result;
        }
        catch (Exception ex)
        {
            // Records the failure in the timing session before the exception is mapped and
            // rethrown.
            timing?.CommitFailure(ex, account.Kind, 0);
            throw MapException(ex, account.Kind, cancellationToken);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the connection is always closed
            // after the fetch.
            if (session != null)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Scans INBOX for messages delivered between 365 and 14 days ago, at most the newest 3000
    /// UIDs, in batches of 250. Each batch is reported before its previews load, and headers carry
    /// no Gmail category hints.
    /// </summary>
    public async Task<IReadOnlyList<MailHeaderInfo>> FetchInboxArchiveAsync(
        MailAccountSettings account,
        string password,
        CancellationToken cancellationToken = default,
        IProgress<MailArchiveFetchProgress>? progress = null,
        Func<IReadOnlyList<MailHeaderInfo>, Func<MailHeaderInfo, bool>>? previewNeedFactory = null,
        MailFetchTimingSession? timing = null)
    {
        ImapSession? session = null;
        try
        {
            // No connect stopwatch is passed, so only `AuthenticateMs` is written to the timing
            // session here.
            session = await OpenSessionAsync(account, password, cancellationToken, timing).ConfigureAwait(false);
            var inbox = session.Client.Inbox;
            await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);

            // The upper bound equals `FetchInboxAsync`'s default `sinceDays` of 14, so with
            // defaults the two windows meet instead of overlapping.
            var archiveSince = DateTime.UtcNow.AddDays(-365);
            var archiveUntil = DateTime.UtcNow.AddDays(-14);
            var query = SearchQuery.DeliveredAfter(archiveSince).And(SearchQuery.DeliveredBefore(archiveUntil));
            var uids = await inbox.SearchAsync(query, cancellationToken).ConfigureAwait(false);
            if (uids.Count == 0)
            {
                return Array.Empty<MailHeaderInfo>();
            }

            // Keeps the highest 3000 UIDs; the batches below then walk them from newest to oldest.
            var ordered = uids.OrderByDescending(u => u.Id).Take(ArchiveMaxExamined).ToList();
            var examined = 0;
            var allHeaders = new List<MailHeaderInfo>();

            for (var batchStart = 0; batchStart < ordered.Count; batchStart += ArchiveBatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For 600 UIDs the batches hold 250, 250 and 100 UIDs.
                var batchUids = ordered.Skip(batchStart).Take(ArchiveBatchSize).ToList();
                var summaries = await inbox.FetchAsync(batchUids, BuildInboxFetchRequest(), cancellationToken).ConfigureAwait(false);

                var batchHeaders = new List<MailHeaderInfo>();
                // `examined` counts summaries the server returned, not UIDs requested, so the
                // reported total can fall behind the UIDs searched.
                foreach (var summary in summaries.OrderByDescending(s => s.UniqueId.Id))
                {
                    examined++;
                    // An empty hint map is passed, so every archive header has an empty category
                    // hint set.
                    batchHeaders.Add(BuildInboxHeader(account, inbox.FullName, inbox.UidValidity, summary, new Dictionary<uint, IReadOnlyList<string>>()));
                }

                // The progress value carries the running total and this batch's headers as built
                // so far, before any preview is loaded.
                progress?.Report(new MailArchiveFetchProgress(examined, batchHeaders));

                var previewNeed = previewNeedFactory?.Invoke(batchHeaders) ?? (static _ => false);
                var previewIndices = new List<int>();
                for (var i = 0; i < batchHeaders.Count; i++)
                {
                    if (previewNeed(batchHeaders[i]))
                    {
                        previewIndices.Add(i);
                    }
                }

                // Needed because `batchHeaders` is in sorted UID order while `summaries` is in
                // server order; lookup goes through the header's UID.
                var summaryByUid = summaries.ToDictionary(s => s.UniqueId.Id);
                // Unlike the recent inbox fetch, these slices only check cancellation between
                // them; no progress or timing is reported per slice.
                for (var batchStartPreview = 0; batchStartPreview < previewIndices.Count; batchStartPreview += PreviewBatchSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var end = Math.Min(batchStartPreview + PreviewBatchSize, previewIndices.Count);
                    for (var b = batchStartPreview; b < end; b++)
                    {
                        var index = previewIndices[b];
                        var header = batchHeaders[index];
                        if (!summaryByUid.TryGetValue(header.ImapUid, out var summary))
                        {
                            continue;
                        }

                        var preview = await LoadPreviewAsync(inbox, summary, cancellationToken).ConfigureAwait(false);
                        batchHeaders[index] = header with { Preview = preview };
                    }
                }

                // Added once the batch's previews are in, so the returned list carries them.
                allHeaders.AddRange(batchHeaders);
            }

            return allHeaders;
        }
        catch (Exception ex)
        {
            timing?.CommitFailure(ex, account.Kind, 0);
            throw MapException(ex, account.Kind, cancellationToken);
        }
        finally
        {
            if (session != null)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Downloads the whole message named by the key and returns readable text: HTML is converted
    /// and capped at `MessageTextMaxLen`, plain text is truncated by `TruncatePlainTextForMessage`.
    /// </summary>
    public async Task<string> FetchMessageTextAsync(
        MailAccountSettings account,
        string password,
        MailMessageKey messageKey,
        CancellationToken cancellationToken = default)
    {
        await using var session = await OpenSessionAsync(account, password, cancellationToken).ConfigureAwait(false);
        try
        {
            // INBOX is matched by name without a server round trip; other folders are looked up on
            // the server by full name.
            var folder = await ResolveFolderAsync(session.Client, messageKey.ImapFolder, cancellationToken).ConfigureAwait(false);
            await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
            // The key's stored UID alone identifies the message here.
            var uid = new UniqueId(messageKey.ImapUid);
            var message = await folder.GetMessageAsync(uid, cancellationToken).ConfigureAwait(false);
            var raw = ExtractMessagePlainText(message);
            // Exactly the case where `ExtractMessagePlainText` returned the HTML body, so only
            // then does `raw` hold HTML that needs converting.
            if (string.IsNullOrWhiteSpace(message.TextBody) && !string.IsNullOrWhiteSpace(message.HtmlBody))
            {
                return MailInboxLogic.HtmlToPlainText(raw, MessageTextMaxLen);
            }

            return MailInboxLogic.TruncatePlainTextForMessage(raw);
        }
        catch (Exception ex)
        {
            throw MapException(ex, account.Kind, cancellationToken);
        }
    }

    /// <summary>
    /// Picks body text in a fixed order: non-blank text body, else non-blank HTML body, else a look
    /// into the top-level body part.
    /// </summary>
    private static string ExtractMessagePlainText(MimeMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.TextBody))
        {
            return message.TextBody;
        }

        if (!string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            return message.HtmlBody;
        }

        // Only a top-level `TextPart` or a `TextPart` directly inside an alternative or related
        // multipart is found; deeper nesting or any other structure yields an empty string.
        return message.Body switch
        {
            TextPart text => text.Text,
            MultipartAlternative alt => alt.OfType<TextPart>().FirstOrDefault()?.Text ?? "",
            MultipartRelated related => related.OfType<TextPart>().FirstOrDefault()?.Text ?? "",
            _ => ""
        };
    }

    /// <summary>
    /// Treats the folder as INBOX when its name matches the server's inbox name or the literal
    /// "INBOX", both without regard to case.
    /// </summary>
    private static async Task<IMailFolder> ResolveFolderAsync(ImapClient client, string folderName, CancellationToken cancellationToken)
    {
        if (string.Equals(folderName, client.Inbox.FullName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(folderName, "INBOX", StringComparison.OrdinalIgnoreCase))
        {
            return client.Inbox;
        }

        return await client.GetFolderAsync(folderName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns one fetched summary into a header record: category hints, filtered headers, first From
    /// and Reply-To, To addresses, unread state and attachment count. The preview starts empty.
    /// </summary>
    private static MailHeaderInfo BuildInboxHeader(
        MailAccountSettings account,
        string folderFullName,
        uint uidValidity,
        IMessageSummary summary,
        IReadOnlyDictionary<uint, IReadOnlyList<string>> gmailCategories)
    {
        var uid = summary.UniqueId;
        // Case-insensitive set, so the same category arriving with different casing is stored
        // once.
        var hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (gmailCategories.TryGetValue(uid.Id, out var categories))
        {
            foreach (var h in categories)
            {
                hints.Add(h);
            }
        }

        // Only the fields in `RequiredHeaderNames` reach the store after
        // `BuildHeadersWithFilteredAuth` applies the account's trusted authserv-id set.
        var headers = ExtractHeaders(summary);
        var trusted = account.TrustedAuthServIdSet;
        var headersForStore = MailInboxLogic.BuildHeadersWithFilteredAuth(headers, trusted);

        var from = summary.Envelope?.From?.Mailboxes.FirstOrDefault();
        var replyTo = summary.Envelope?.ReplyTo?.Mailboxes.FirstOrDefault();
        var recipients = summary.Envelope?.To?.Mailboxes
            .Select(m => m.Address)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .ToList()
            ?? new List<string>();

        // A message without a Message-ID gets the UID's string form instead, so the value is never
        // null.
        var messageId = summary.Envelope?.MessageId ?? uid.ToString();
        // Missing flags count as no flags, so such a message is treated as unread.
        var isUnread = !(summary.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Seen);

        return new MailHeaderInfo(
            account.Id,
            messageId,
            from?.Address ?? "",
            from?.Name ?? "",
            replyTo?.Address,
            recipients,
            summary.Envelope?.Subject ?? "",
            summary.Envelope?.Date ?? DateTimeOffset.MinValue,
            "",
            headersForStore,
            hints,
            trusted,
            isUnread,
            uid.Id,
            folderFullName,
            CountAttachmentParts(summary.Body),
            UidValidity: uidValidity);
    }

    /// <summary>
    /// Counts leaf body parts that are not text. Example: mixed{alternative{text/plain, text/html},
    /// application/pdf, image/png} gives 0 + 0 + 1 + 1 = 2.
    /// </summary>
    private static int CountAttachmentParts(BodyPart? body)
    {
        if (body == null)
        {
            return 0;
        }

        // Multiparts contribute only through their children, recursively.
        if (body is BodyPartMultipart multipart)
        {
            return multipart.BodyParts.Sum(CountAttachmentParts);
        }

        // Every text leaf counts 0 whatever its disposition, so a text file sent as an attachment
        // is not counted.
        if (body is BodyPartText)
        {
            return 0;
        }

        // Every other leaf, such as an image, an application part or an embedded message, counts
        // as one.
        return 1;
    }

    /// <summary>
    /// Reads the newest `max` Sent messages delivered within `sinceDays` days (at least 1), loads a
    /// preview for each and returns them newest date first. These records carry UID 0, UIDVALIDITY
    /// 0, folder "INBOX", no headers and unread false.
    /// </summary>
    public async Task<IReadOnlyList<MailHeaderInfo>> FetchSentAsync(
        MailAccountSettings account,
        string password,
        int sinceDays = 30,
        int max = 50,
        CancellationToken cancellationToken = default)
    {
        await using var session = await OpenSessionAsync(account, password, cancellationToken).ConfigureAwait(false);
        try
        {
            var sent = await FindSentFolderAsync(session.Client, cancellationToken).ConfigureAwait(false);
            // An account without a detectable Sent folder gives an empty list, not an error.
            if (sent == null)
            {
                return Array.Empty<MailHeaderInfo>();
            }

            await sent.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
            var since = DateTime.UtcNow.AddDays(-Math.Max(1, sinceDays));
            var query = SearchQuery.DeliveredAfter(since);
            var uids = await sent.SearchAsync(query, cancellationToken).ConfigureAwait(false);
            if (uids.Count == 0)
            {
                return Array.Empty<MailHeaderInfo>();
            }

            var ordered = uids.OrderByDescending(u => u.Id).Take(max).ToList();
            // No flags or headers are requested, so unread state and filtered headers are filled
            // with fixed values below.
            var fetchRequest = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure;
            var summaries = await sent.FetchAsync(ordered, fetchRequest, cancellationToken).ConfigureAwait(false);

            var list = new List<MailHeaderInfo>();
            foreach (var summary in summaries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var from = summary.Envelope?.From?.Mailboxes.FirstOrDefault();
                var recipients = summary.Envelope?.To?.Mailboxes
                    .Select(m => m.Address)
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .ToList()
                    ?? new List<string>();

                // Every Sent message gets a preview, loaded one after another in this loop.
                var preview = await LoadPreviewAsync(sent, summary, cancellationToken).ConfigureAwait(false);
                var messageId = summary.Envelope?.MessageId ?? summary.UniqueId.ToString();

                list.Add(new MailHeaderInfo(
                    account.Id,
                    messageId,
                    from?.Address ?? "",
                    from?.Name ?? "",
                    null,
                    recipients,
                    summary.Envelope?.Subject ?? "",
                    summary.Envelope?.Date ?? DateTimeOffset.MinValue,
                    preview,
                    new Dictionary<string, IReadOnlyList<string>>(),
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    account.TrustedAuthServIdSet,
                    false,
                    0,
                    "INBOX",
                    0,
                    0));
            }

            // Sorted by envelope date; a message without a date gets `DateTimeOffset.MinValue` and
            // ends up last.
            return list.OrderByDescending(m => m.Date).ToList();
        }
        catch (Exception ex)
        {
            throw MapException(ex, account.Kind, cancellationToken);
        }
    }

    /// <summary>
    /// Collects every To, Cc and Bcc address from the last `max` messages by position in the Sent
    /// folder, not by date. The returned set compares addresses without regard to case.
    /// </summary>
    public async Task<IReadOnlySet<string>> FetchSentRecipientsAsync(
        MailAccountSettings account,
        string password,
        int max = 5000,
        CancellationToken cancellationToken = default)
    {
        await using var session = await OpenSessionAsync(account, password, cancellationToken).ConfigureAwait(false);
        try
        {
            var sent = await FindSentFolderAsync(session.Client, cancellationToken).ConfigureAwait(false);
            if (sent == null)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            await sent.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
            // Message count of the opened folder; message indices below are 0-based positions up
            // to `count - 1`.
            var count = sent.Count;
            if (count == 0)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            // With 8000 messages and `max` 5000, indices 3000 to 7999 are fetched; with 100
            // messages the start is 0 and all are fetched.
            var start = Math.Max(0, count - max);
            var fetchRequest = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope;
            var summaries = await sent.FetchAsync(start, count - 1, fetchRequest, cancellationToken).ConfigureAwait(false);

            var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var summary in summaries.OrderByDescending(s => s.UniqueId.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // To, Cc and Bcc all feed the same set, so an address seen in several fields or
                // messages appears once.
                CollectAddresses(summary.Envelope?.To, recipients);
                CollectAddresses(summary.Envelope?.Cc, recipients);
                CollectAddresses(summary.Envelope?.Bcc, recipients);
            }

            return recipients;
        }
        catch (Exception ex)
        {
            throw MapException(ex, account.Kind, cancellationToken);
        }
    }

    /// <summary>
    /// Adds each mailbox address of a header list to the set; a null list adds nothing and blank
    /// addresses are skipped.
    /// </summary>
    private static void CollectAddresses(InternetAddressList? list, HashSet<string> recipients)
    {
        if (list == null)
        {
            return;
        }

        foreach (var addr in list.Mailboxes)
        {
            if (!string.IsNullOrWhiteSpace(addr.Address))
            {
                // Trimmed so that surrounding whitespace does not create a second entry for the
                // same address.
                recipients.Add(addr.Address.Trim());
            }
        }
    }

    /// <summary>
    /// UID and flags feed identity and unread state, the envelope the sender and subject, body
    /// structure the preview parts and attachment count, and headers feed `ExtractHeaders`.
    /// </summary>
    private static MessageSummaryItems BuildInboxFetchRequest()
    {
        return MessageSummaryItems.UniqueId
             | MessageSummaryItems.Flags
             | MessageSummaryItems.Envelope
             | MessageSummaryItems.BodyStructure
             | MessageSummaryItems.Headers;
    }

    /// <summary>
    /// Groups the wanted header fields into lists keyed by field name. A repeated field such as two
    /// Authentication-Results lines keeps every non-blank value in arrival order.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ExtractHeaders(IMessageSummary summary)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (summary.Headers == null)
        {
            return new Dictionary<string, IReadOnlyList<string>>();
        }

        foreach (var header in summary.Headers)
        {
            // Fields outside `RequiredHeaderNames` are dropped here, whatever else the server
            // returned.
            if (!RequiredHeaderNames.Any(n => string.Equals(n, header.Field, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(header.Value))
            {
                continue;
            }

            // Lookup is case-insensitive, so "list-id" and "List-Id" land in one list under the
            // spelling seen first.
            if (!result.TryGetValue(header.Field, out var values))
            {
                values = new List<string>();
                result[header.Field] = values;
            }

            values.Add(header.Value);
        }

        // Copied into a dictionary of read-only lists that keeps the case-insensitive key
        // comparison.
        return result.ToDictionary(
            p => p.Key,
            p => (IReadOnlyList<string>)p.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns up to 200 characters of preview text, preferring the plain-text part and falling
    /// back to the HTML part. Each is downloaded alone through `GetBodyPartAsync`, so the full
    /// message is not fetched.
    /// </summary>
    private static async Task<string> LoadPreviewAsync(
        IMailFolder folder,
        IMessageSummary summary,
        CancellationToken cancellationToken)
    {
        // Every exception, cancellation included, is absorbed and leads to an empty preview; a
        // cancelled token then surfaces at the caller's next explicit cancellation check.
        try
        {
            if (summary.TextBody != null)
            {
                var entity = await folder.GetBodyPartAsync(summary.UniqueId, summary.TextBody, cancellationToken).ConfigureAwait(false);
                if (entity is TextPart text)
                {
                    return MailInboxLogic.StripHtmlPreview(text.Text, 200);
                }
            }

            if (summary.HtmlBody != null)
            {
                var entity = await folder.GetBodyPartAsync(summary.UniqueId, summary.HtmlBody, cancellationToken).ConfigureAwait(false);
                if (entity is TextPart html)
                {
                    return MailInboxLogic.StripHtmlPreview(html.Text, 200);
                }
            }
        }
        catch
        {
            // Preview ist optional.
        }

        return "";
    }

    /// <summary>
    /// Builds a UID-to-category-hints map using Gmail raw searches restricted to the same delivery
    /// window as the inbox search.
    /// </summary>
    private static async Task<IReadOnlyDictionary<uint, IReadOnlyList<string>>> TryLoadGmailCategoryHintsAsync(
        ImapClient client,
        DateTime sinceUtc,
        CancellationToken cancellationToken)
    {
        // Servers without the Gmail extension get an empty map, and no category search is sent.
        if (!client.Capabilities.HasFlag(ImapCapabilities.GMailExt1))
        {
            return new Dictionary<uint, IReadOnlyList<string>>();
        }

        var categoryToUids = new Dictionary<string, IReadOnlyCollection<uint>>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in GmailCategoryNames)
        {
            // A failed search leaves its category out of the map; the remaining categories are
            // still searched.
            try
            {
                var query = SearchQuery.DeliveredAfter(sinceUtc).And(SearchQuery.GMailRawSearch("category:" + category));
                var found = await client.Inbox.SearchAsync(query, cancellationToken).ConfigureAwait(false);
                categoryToUids[category] = found.Select(u => u.Id).ToList();
            }
            catch
            {
                // Gmail-Kategorie-Query ist optional.
            }
        }

        // `MapGmailCategoryUidsToHints` inverts the category-to-UIDs map into the UID-keyed form
        // that `BuildInboxHeader` reads.
        return MailInboxLogic.MapGmailCategoryUidsToHints(categoryToUids);
    }

    /// <summary>
    /// Looks up the Sent folder through the server's special-use marking first; if that yields
    /// nothing, lists the first personal namespace and returns the first folder flagged as Sent, or
    /// null.
    /// </summary>
    private static async Task<IMailFolder?> FindSentFolderAsync(ImapClient client, CancellationToken cancellationToken)
    {
        try
        {
            var sent = client.GetFolder(SpecialFolder.Sent);
            if (sent != null)
            {
                return sent;
            }
        }
        catch (FolderNotFoundException)
        {
            // Special folder attribute fehlt — Fallback auf Suche.
        }
        catch (NotSupportedException)
        {
            // Server ohne SPECIAL-USE — Fallback auf Suche.
        }

        // The fallback looks only in the first personal namespace, unlike the trash lookup, which
        // walks all of them.
        var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: cancellationToken).ConfigureAwait(false);
        return folders.FirstOrDefault(f => f.Attributes.HasFlag(FolderAttributes.Sent));
    }

    /// <summary>
    /// Creates a new client, connects with TLS from the first byte (`SslOnConnect`, so the
    /// account's port must be an implicit-TLS port such as 993), logs in and hands the client to an
    /// `ImapSession` that the caller must dispose.
    /// </summary>
    private static async Task<ImapSession> OpenSessionAsync(
        MailAccountSettings account,
        string password,
        CancellationToken cancellationToken,
        MailFetchTimingSession? timing = null,
        System.Diagnostics.Stopwatch? connectStopwatch = null)
    {
        // Certificate revocation is checked during the TLS handshake; a failure there reaches
        // `MapException` as a handshake error.
        var client = new ImapClient
        {
            Timeout = (int)ConnectTimeout.TotalMilliseconds,
            CheckCertificateRevocation = true
        };

        try
        {
            // Has no effect on a stopwatch the caller already started.
            connectStopwatch?.Start();
            await client.ConnectAsync(account.Server, account.Port, SecureSocketOptions.SslOnConnect, cancellationToken)
                .ConfigureAwait(false);
            if (timing != null && connectStopwatch != null)
            {
                timing.ConnectMs = connectStopwatch.ElapsedMilliseconds;
            }

            var authSw = System.Diagnostics.Stopwatch.StartNew();
            await client.AuthenticateAsync(account.UserName, password, cancellationToken).ConfigureAwait(false);
            if (timing != null)
            {
                timing.AuthenticateMs = authSw.ElapsedMilliseconds;
            }

            // From here on the session owns the client, and disposing the session closes and
            // releases it.
            return new ImapSession(client);
        }
        catch (Exception ex)
        {
            // On any failure the half-opened client is released here, because no session exists
            // yet to do it.
            client.Dispose();
            throw MapException(ex, account.Kind, cancellationToken);
        }
    }

    /// <summary>
    /// Returns, not throws, the exception to raise, checking in a fixed order: cancellation, login,
    /// TLS, timeout, network, server refusal, then a generic failure. Apart from cancellation, the
    /// original exception stays as `InnerException`.
    /// </summary>
    internal static Exception MapException(Exception ex, MailAccountKind kind, CancellationToken cancellationToken = default)
    {
        // A cancelled token wins over every other cause, so an error raised while cancelling is
        // reported as cancellation.
        if (cancellationToken.IsCancellationRequested || ex is OperationCanceledException)
        {
            return ex as OperationCanceledException ?? new OperationCanceledException(cancellationToken);
        }

        // Most checks below look at both the outermost and the innermost exception, since the
        // library can wrap the real cause.
        var current = ex;
        while (current.InnerException != null)
        {
            current = current.InnerException;
        }

        // Catches a cancellation found only at the innermost level while the caller's token is not
        // cancelled.
        if (current is OperationCanceledException || ex is OperationCanceledException)
        {
            return ex as OperationCanceledException ?? new OperationCanceledException();
        }

        // The extra hint names the account setting users most often need for that provider; other
        // kinds get only the base message.
        if (current is AuthenticationException || ex is AuthenticationException)
        {
            var hint = kind switch
            {
                MailAccountKind.Gmail => " Bei Gmail: IMAP aktivieren und ein App-Passwort verwenden.",
                MailAccountKind.Gmx => " Bei GMX: „POP3/IMAP-Abruf“ in den Einstellungen einschalten.",
                _ => ""
            };
            return new InvalidOperationException("Anmeldung abgelehnt." + hint, ex);
        }

        if (current is SslHandshakeException || ex is SslHandshakeException)
        {
            return new InvalidOperationException("Zertifikat ungültig oder TLS-Handshake fehlgeschlagen.", ex);
        }

        // Tested before the socket check, so a socket error with `TimedOut` gets the timeout
        // message instead of "not reachable".
        if (IsMailFetchTimeout(ex))
        {
            return new InvalidOperationException("Zeitüberschreitung beim Mailabruf.", ex);
        }

        if (current is SocketException || ex is SocketException)
        {
            return new InvalidOperationException("Mailserver nicht erreichbar.", ex);
        }

        // Only the outermost exception is tested for these server-side protocol or command errors.
        if (ex is ImapProtocolException || ex is ImapCommandException)
        {
            return new InvalidOperationException("Mailserver hat den Abruf abgelehnt.", ex);
        }

        return new InvalidOperationException("Mailabruf fehlgeschlagen.", ex);
    }

    /// <summary>
    /// Walks the whole exception chain. Example: an `IOException` whose inner exception is a
    /// `SocketException` with `TimedOut` counts as a timeout.
    /// </summary>
    private static bool IsMailFetchTimeout(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is TimeoutException)
            {
                return true;
            }

            // Matches a timed-out socket at any depth of the chain, not only a direct child.
            if (current is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                return true;
            }

            if (current is IOException { InnerException: SocketException { SocketErrorCode: SocketError.TimedOut } })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves one message to Trash by UID only after its identity has been confirmed. A
    /// `MailTrashException` keeps its specific failure kind for the caller; every other exception
    /// is mapped.
    /// </summary>
    public async Task MoveToTrashAsync(
        MailAccountSettings account,
        string password,
        MailMessageKey messageKey,
        string expectedMessageId,
        CancellationToken cancellationToken)
    {
        // Checked before connecting, so a key with a zero UID or UIDVALIDITY fails without any
        // network traffic.
        ValidateTrashIdentity(messageKey, expectedMessageId);
        await using var session = await OpenSessionAsync(account, password, cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked early so a server without UIDPLUS and MOVE is rejected before any folder
            // lookup.
            RequireNativeUidMove(session.Client.Capabilities);
            var trash = await FindTrashFolderAsync(session.Client, cancellationToken).ConfigureAwait(false);
            var folder = await ResolveFolderAsync(session.Client, messageKey.ImapFolder, cancellationToken)
                .ConfigureAwait(false);
            // Capabilities are passed as a delegate so the core step reads them fresh at each
            // check instead of using one captured value.
            await MoveToTrashCoreAsync(
                    () => session.Client.Capabilities,
                    folder,
                    trash,
                    messageKey,
                    expectedMessageId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (MailTrashException)
        {
            // Rethrown unchanged so the failure kind is not turned into a generic
            // `InvalidOperationException`.
            throw;
        }
        catch (Exception ex)
        {
            throw MapException(ex, account.Kind, cancellationToken);
        }
    }

    /// <summary>
    /// Prefers the server's special-use Trash folder; otherwise checks every personal namespace for
    /// a selectable, existing folder flagged as Trash. Returns null if none is found.
    /// </summary>
    internal static async Task<IMailFolder?> FindTrashFolderAsync(
        ImapClient client,
        CancellationToken cancellationToken)
    {
        try
        {
            // A folder found this way is not checked for `NoSelect` or `NonExistent` here;
            // `MoveToTrashCoreAsync` makes that check.
            var trash = client.GetFolder(SpecialFolder.Trash);
            if (trash != null)
            {
                return trash;
            }
        }
        catch (FolderNotFoundException)
        {
        }
        catch (NotSupportedException)
        {
            // Optionales SPECIAL-USE; Fallback prüft folgende Namespace-Folder.
        }

        // Namespaces are searched in order and the first match wins.
        foreach (var ns in client.PersonalNamespaces)
        {
            var folders = await client.GetFoldersAsync(ns, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // A folder marked Trash that cannot be selected or does not exist is skipped, so the
            // search goes on to the next candidate.
            var trash = folders.FirstOrDefault(folder =>
                folder.Attributes.HasFlag(FolderAttributes.Trash)
                && !folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                && !folder.Attributes.HasFlag(FolderAttributes.NonExistent));
            if (trash != null)
            {
                return trash;
            }
        }

        return null;
    }

    /// <summary>
    /// Rejects keys that cannot name one message: UID and UIDVALIDITY must be nonzero and the
    /// folder and Message-ID not blank. Headers from `FetchSentAsync`, with UID 0, always fail
    /// here.
    /// </summary>
    private static void ValidateTrashIdentity(MailMessageKey key, string messageId)
    {
        // IMAP never assigns 0 as a UID or UIDVALIDITY, so 0 marks a key without a server
        // identity.
        if (key.ImapUid == 0
            || key.UidValidity == 0
            || string.IsNullOrWhiteSpace(key.ImapFolder)
            || string.IsNullOrWhiteSpace(messageId))
        {
            throw new MailTrashException(MailTrashFailure.InvalidIdentity);
        }
    }

    /// <summary>
    /// Both UIDPLUS and MOVE are required; a server with only MOVE gives `(caps &amp; required) ==
    /// Move`, which is not `required`, and is refused.
    /// </summary>
    private static void RequireNativeUidMove(ImapCapabilities capabilities)
    {
        const ImapCapabilities required = ImapCapabilities.UidPlus | ImapCapabilities.Move;
        // Compares the masked bits with the full mask, so having only one of the two capabilities
        // is not enough.
        if ((capabilities & required) != required)
        {
            throw new MailTrashException(MailTrashFailure.UnsupportedServer);
        }
    }

    /// <summary>
    /// Runs every identity check, then issues one UID move. The Trash folder must be usable and
    /// differ from the source, the source must be the key's folder, UIDVALIDITY must match, and the
    /// fetched Message-ID must equal the expected one. It works on folder interfaces and a
    /// capability delegate, not on a concrete client.
    /// </summary>
    internal static async Task MoveToTrashCoreAsync(
        Func<ImapCapabilities> capabilities,
        IMailFolder source,
        IMailFolder? trash,
        MailMessageKey key,
        string expectedMessageId,
        CancellationToken cancellationToken)
    {
        ValidateTrashIdentity(key, expectedMessageId);
        RequireNativeUidMove(capabilities());

        // A null, non-existent or non-selectable Trash ends the operation as `MissingTrash` before
        // the source is opened.
        if (trash == null
            || trash.Attributes.HasFlag(FolderAttributes.NonExistent)
            || trash.Attributes.HasFlag(FolderAttributes.NoSelect))
        {
            throw new MailTrashException(MailTrashFailure.MissingTrash);
        }

        // The source counts as Trash by its attribute, by being the same object, or by an equal
        // full name, and moving it again is refused.
        if (source.Attributes.HasFlag(FolderAttributes.Trash)
            || ReferenceEquals(source, trash)
            || string.Equals(source.FullName, trash.FullName, StringComparison.Ordinal))
        {
            throw new MailTrashException(MailTrashFailure.AlreadyInTrash);
        }

        // The opened folder must carry the key's exact folder name; only INBOX is compared without
        // regard to case on both sides.
        if (!string.Equals(source.FullName, key.ImapFolder, StringComparison.Ordinal))
        {
            var sameInbox = string.Equals(source.FullName, "INBOX", StringComparison.OrdinalIgnoreCase)
                && string.Equals(key.ImapFolder, "INBOX", StringComparison.OrdinalIgnoreCase);
            if (!sameInbox)
            {
                throw new MailTrashException(MailTrashFailure.InvalidIdentity);
            }
        }

        // Opened read-write because the move changes the folder; the open also refreshes
        // `UidValidity` for the comparison below.
        await source.OpenAsync(FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
        // A different UIDVALIDITY means the stored UID may now point at another message, so the
        // move is refused.
        if (source.UidValidity != key.UidValidity)
        {
            throw new MailTrashException(MailTrashFailure.InvalidIdentity);
        }

        var uid = new UniqueId(key.UidValidity, key.ImapUid);
        // Fetches just this UID's envelope; only summaries with exactly the key's UID are kept.
        var matches = (await source.FetchAsync(
                new[] { uid },
                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope,
                cancellationToken)
            .ConfigureAwait(false))
            .Where(summary => summary.UniqueId.Id == key.ImapUid)
            .ToList();
        // Requires one match whose Message-ID equals the expected one exactly. A message stored
        // with its UID string as Message-ID has a null envelope ID and therefore fails here.
        if (source.UidValidity != key.UidValidity
            || matches.Count != 1
            || !string.Equals(matches[0].Envelope?.MessageId, expectedMessageId, StringComparison.Ordinal))
        {
            throw new MailTrashException(MailTrashFailure.InvalidIdentity);
        }

        // Last chance to stop before the irreversible move; capabilities are read again right
        // before it, so a change since the first check stops the move.
        cancellationToken.ThrowIfCancellationRequested();
        RequireNativeUidMove(capabilities());
        // Moves by UID with the validity attached, so the command targets exactly the message
        // checked above.
        await source.MoveToAsync(new[] { uid }, trash, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Owns one connected, authenticated client for the length of an operation and releases it in
    /// `DisposeAsync`.
    /// </summary>
    private sealed class ImapSession : IAsyncDisposable
    {
        public ImapClient Client { get; }

        public ImapSession(ImapClient client)
        {
            Client = client;
        }

        /// <summary>
        /// Sends a QUIT-style disconnect when still connected; errors there are ignored, so
        /// disposal does not throw over the operation's own result.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                if (Client.IsConnected)
                {
                    await Client.DisconnectAsync(quit: true).ConfigureAwait(false);
                }
            }
            catch
            {
                // Verbindung ggf. bereits geschlossen.
            }

            // Runs after the disconnect attempt whether it succeeded or not, so the client is
            // always released.
            Client.Dispose();
        }
    }
}
