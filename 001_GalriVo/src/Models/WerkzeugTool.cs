namespace GalriVo.Models;

/// Werkzeuge in der Linksleiste unter „Werkzeuge“ (Inhalt in der jeweiligen Seite)
public enum WerkzeugTool
{
    /// <summary>
    /// Each tool has its own page; the enum names the tools listed in the left bar.
    /// </summary>
    TokenRag,
    YouTubeTranscript,
    TextToSpeech,
    HostingerDeploy,
    SucheTest,
    OffeneAngaben
}

/// Ober-Navigation: Werkzeuge | Einstellungen (mit eigener Unternavigation)
public enum WerkzeugNavGroup
{
    /// <summary>
    /// Top navigation groups; Einstellungen has its own sub-navigation.
    /// </summary>
    Tools,
    Einstellungen
}
