namespace GalriVo.ViewModels;

/// <summary>Anzeige der Verbrauchsseite, bevor die Protokolle gelesen wurden.</summary>
public static class AgentUsageMetric
{
    public const string UnknownStatus = "Noch nicht gelesen";
    public const string UnknownCalibrationLabel = "Noch keine Kalibrierung";
}
