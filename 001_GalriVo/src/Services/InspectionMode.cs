namespace GalriVo.Services;

/// <summary>
/// Set by the <c>--aufnahme=</c> start: while it is on, the program only reads (no backups, no
/// log lines, no timers), so a capture run leaves no trace.
/// </summary>
public static class InspectionMode
{
    public static bool Enabled { get; set; }
}
