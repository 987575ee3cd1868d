/*
 * Moves one message, found by its key, to trash; the caller also passes the message ID it expects.
 */
using GalriVo.Models;

namespace GalriVo.Services;

public interface IMailTrashSource
{
    Task MoveToTrashAsync(
        MailAccountSettings account,
        string password,
        MailMessageKey messageKey,
        string expectedMessageId,
        CancellationToken cancellationToken);
}
