/*
 * Declares the asynchronous mail-reading operations an implementation must supply: inbox, sent and
 * full inbox-archive fetches, a set of sent recipients, a connection test and the text of a single
 * message. Every call takes the account settings and password as separate arguments, and each
 * accepts a cancellation token. Only the inbox and archive fetches take optional progress
 * reporting, a preview-need factory and a timing session.
 */
using GalriVo.Models;

namespace GalriVo.Services;

public interface IMailSource
{
    /// <summary>
    /// By default this looks back 14 days and asks for at most 200 headers. The factory takes a
    /// header list and returns a predicate over single headers.
    /// </summary>
    Task<IReadOnlyList<MailHeaderInfo>> FetchInboxAsync(
        MailAccountSettings account,
        string password,
        int sinceDays = 14,
        int max = 200,
        CancellationToken cancellationToken = default,
        IProgress<IReadOnlyList<MailHeaderInfo>>? progress = null,
        Func<IReadOnlyList<MailHeaderInfo>, Func<MailHeaderInfo, bool>>? previewNeedFactory = null,
        MailFetchTimingSession? timing = null);

    /// <summary>
    /// Results come back as a set of strings, with a default max of 5000.
    /// </summary>
    Task<IReadOnlySet<string>> FetchSentRecipientsAsync(
        MailAccountSettings account,
        string password,
        int max = 5000,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MailHeaderInfo>> FetchSentAsync(
        MailAccountSettings account,
        string password,
        int sinceDays = 30,
        int max = 50,
        CancellationToken cancellationToken = default);

    Task TestConnectionAsync(
        MailAccountSettings account,
        string password,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MailHeaderInfo>> FetchInboxArchiveAsync(
        MailAccountSettings account,
        string password,
        CancellationToken cancellationToken = default,
        IProgress<MailArchiveFetchProgress>? progress = null,
        Func<IReadOnlyList<MailHeaderInfo>, Func<MailHeaderInfo, bool>>? previewNeedFactory = null,
        MailFetchTimingSession? timing = null);

    Task<string> FetchMessageTextAsync(
        MailAccountSettings account,
        string password,
        MailMessageKey messageKey,
        CancellationToken cancellationToken = default);
}
