/*
 * Internal enum of four trash failure kinds, valued 0 to 3.
 */
namespace GalriVo.Services;

internal enum MailTrashFailure
{
    UnsupportedServer = 0,
    MissingTrash = 1,
    InvalidIdentity = 2,
    AlreadyInTrash = 3,
}
