using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

/// <summary>
/// One row of a mailbox column: a received or sent mail, or the separator before the older mails
/// of the archive range. Rows are rebuilt with every column rebuild, so nothing here changes after
/// construction.
/// </summary>
public sealed class MailItemViewModel
{
    public MailItemViewModel(
        MailHeaderInfo mail,
        MailClassification classification,
        string accountDisplayName,
        bool isSent,
        bool isArchiveRange,
        bool isArchiveSeparator)
    {
        Mail = mail;
        Classification = classification;
        AccountDisplayName = accountDisplayName;
        IsSent = isSent;
        IsArchiveRange = isArchiveRange;
        IsArchiveSeparator = isArchiveSeparator;
        DateText = isArchiveSeparator ? "" : MailInboxLogic.FormatMailDateForList(mail.Date, DateTimeOffset.Now);
    }

    /// <summary>The separator carries an empty mail, so no command acts on it.</summary>
    public static MailItemViewModel CreateArchiveSeparator() =>
        new(
            new MailHeaderInfo(
                "", "", "", "", "", Array.Empty<string>(), "", DateTimeOffset.MinValue, "",
                new Dictionary<string, IReadOnlyList<string>>(),
                new HashSet<string>(),
                new HashSet<string>()),
            new MailClassification(MailVerdict.Wichtig, MailKind.Unbekannt, MailAuthResult.Unbekannt, Array.Empty<string>()),
            "",
            false,
            true,
            true);

    public MailHeaderInfo Mail { get; }
    public MailClassification Classification { get; }
    public string AccountDisplayName { get; }
    public bool IsSent { get; }
    public bool IsArchiveRange { get; }
    public bool IsArchiveSeparator { get; }

    /// <summary>Opening, moving and the sender lists apply to real mails only.</summary>
    public bool IsInteractiveMail => !IsArchiveSeparator;

    public string SenderName => string.IsNullOrWhiteSpace(Mail.FromDisplayName) ? Mail.FromAddress : Mail.FromDisplayName;

    /// <summary>Sent mail names its recipients in place of the sender.</summary>
    public string SentToLine => MailInboxLogic.FormatSentToLine(Mail.ToAddresses);

    public string Subject => string.IsNullOrWhiteSpace(Mail.Subject) ? "(kein Betreff)" : Mail.Subject;
    public string Preview => Mail.Preview;
    public string DateText { get; }
    public bool IsUnread => !IsSent && Mail.IsUnread;
    public bool HasAttachments => Mail.AttachmentCount > 0;

    public string ReasonsText => string.Join(Environment.NewLine, Classification.Reasons);

    /// <summary>Freigeben and Sperren need a received mail with a sender address.</summary>
    public bool ShowSenderActions => IsInteractiveMail && !IsSent && !string.IsNullOrWhiteSpace(Mail.FromAddress);
}
