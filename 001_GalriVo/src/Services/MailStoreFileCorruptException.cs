namespace GalriVo.Services;

/// <summary>
/// Saving was refused because the store file was found unreadable; it stays as it is until the
/// user has checked it.
/// </summary>
public sealed class MailStoreFileCorruptException : IOException
{
    public MailStoreFileCorruptException(string message)
        : base(message)
    {
    }

    public MailStoreFileCorruptException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
