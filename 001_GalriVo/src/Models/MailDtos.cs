/*
 * Defines the data types for mail handling: IMAP account settings with Gmail and GMX presets, a
 * message key built from folder, UID and UID validity, parsed header data, batched archive-fetch
 * progress and a classification result. Apart from the presets and the trusted-id set, these types
 * only carry values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;

namespace GalriVo.Models
{
    public sealed class MailAccountSettings
    {
        /// <summary>
        /// Each new instance, presets included, gets a fresh GUID as 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; } = "";
        public MailAccountKind Kind { get; set; } = MailAccountKind.Andere;
        public string Server { get; set; } = "";
        public int Port { get; set; } = 993;
        public string UserName { get; set; } = "";
        public List<string> TrustedAuthServIds { get; set; } = new();
        public bool Active { get; set; } = true;

        public static MailAccountSettings CreateGmailPreset() => new()
        {
            Kind = MailAccountKind.Gmail,
            DisplayName = "Gmail",
            Server = "imap.gmail.com",
            Port = 993,
            TrustedAuthServIds = new List<string> { "mx.google.com" }
        };

        public static MailAccountSettings CreateGmxPreset() => new()
        {
            Kind = MailAccountKind.Gmx,
            DisplayName = "GMX",
            Server = "imap.gmx.net",
            Port = 993,
            TrustedAuthServIds = new List<string> { "gmx.net" }
        };

        /// <summary>
        /// A new set is built on every read. Blank entries are dropped, the rest are trimmed, and
        /// matching ignores case, so " MX.google.com" matches "mx.google.com". Changing the set
        /// does not change TrustedAuthServIds.
        /// </summary>
        public HashSet<string> TrustedAuthServIdSet =>
            new(TrustedAuthServIds.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records compare by value, so keys with the same folder, UID and validity are equal.
    /// </summary>
    public sealed record MailMessageKey(string ImapFolder, uint ImapUid, uint UidValidity = 0);

    public sealed record MailHeaderInfo(
        string AccountId,
        string MessageId,
        string FromAddress,
        string FromDisplayName,
        string ReplyToAddress,
        IReadOnlyList<string> ToAddresses,
        string Subject,
        DateTimeOffset Date,
        string Preview,
        IReadOnlyDictionary<string, IReadOnlyList<string>> Headers,
        IReadOnlySet<string> ServerHints,
        IReadOnlySet<string> TrustedAuthServIds,
        bool IsUnread = false,
        uint ImapUid = 0,
        string ImapFolder = "INBOX",
        int AttachmentCount = 0,
        uint UidValidity = 0);

    public sealed record MailArchiveFetchProgress(
        int ExaminedCount,
        IReadOnlyList<MailHeaderInfo> BatchHeaders);

    public sealed record MailClassification(
        MailVerdict Verdict,
        MailKind Kind,
        MailAuthResult Auth,
        IReadOnlyList<string> Reasons);
}
