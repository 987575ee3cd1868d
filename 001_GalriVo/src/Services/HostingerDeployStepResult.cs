namespace GalriVo.Services;

/// <summary>Ergebnis eines Schritts der Webseiten-Veröffentlichung.</summary>
public sealed class HostingerDeployStepResult
{
    public bool Success { get; init; }

    /// <summary>The first line becomes the panel's status; the whole text goes into the log.</summary>
    public string Message { get; init; } = "";

    public string Log { get; init; } = "";
}
