namespace GalriVo.Services;

/// <summary>
/// A move to the trash that was refused before anything changed on the server; the message is
/// meant for the mail page's status line.
/// </summary>
public sealed class MailTrashException : Exception
{
    internal MailTrashException(MailTrashFailure failure)
        : base(MessageFor(failure))
    {
        Failure = failure;
    }

    internal MailTrashFailure Failure { get; }

    private static string MessageFor(MailTrashFailure failure) => failure switch
    {
        MailTrashFailure.UnsupportedServer =>
            "Der Mailserver kann Mails nicht sicher einzeln verschieben (MOVE/UIDPLUS fehlt). Es wurde nichts verschoben.",
        MailTrashFailure.MissingTrash =>
            "Auf dem Mailserver wurde kein Papierkorb gefunden. Es wurde nichts verschoben.",
        MailTrashFailure.AlreadyInTrash =>
            "Die Mail liegt bereits im Papierkorb.",
        _ =>
            "Die Mail hat sich auf dem Server geändert oder ist nicht mehr vorhanden. Es wurde nichts verschoben. Bitte das Postfach neu abrufen."
    };
}
