namespace GalriVo.Models;

public enum MailAccountKind
{
    Gmail,
    Gmx,
    Andere
}

public enum MailVerdict
{
    /// <summary>
    /// Verdict of the mail filter, from keep to sorted out.
    /// </summary>
    Wichtig,
    Unsicher,
    Aussortiert
}

/// <summary>Was die Mail vorgibt zu sein (bestandenes DKIM informiert separat)</summary>
public enum MailKind
{
    Person,
    BekannterKontakt,
    FreigegebenerDienst,
    /// <summary>Werbung/Empfehlung eines Anderen – wird konservativer behandelt.</summary>
    Werbung,
    /// <summary>Werbung von einem Unternehmen an Kunden – gesondert ausgewertet.</summary>
    Newsletter,
    Automatisch,
    Spamverdacht,
    Faelschungsverdacht,
    Unbekannt
}

public enum MailAuthResult
{
    /// <summary>
    /// Unbekannt means no authentication result was available, not a failure.
    /// </summary>
    Bestanden,
    Fehlgeschlagen,
    Unbekannt
}
