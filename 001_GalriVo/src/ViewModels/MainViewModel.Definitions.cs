/*
 * Supplies the main view model's fixed data: a dispatch worker log path under the board root, five
 * default acceptance criterion labels, a rank for sorting task statuses, and a filter mode enum.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static readonly string DispatchWorkerLogPath = Path.Combine(BoardStore.BoardRoot, "dispatch-worker.log");
    private static readonly string[] DefaultAcceptanceCriterionLabels =
    {
        "Build ohne Fehler (dotnet build)",
        "Aufgabenstellung vollständig umgesetzt",
        "Code sauber — keine offensichtlichen Fehler",
        "Tests grün (falls vorhanden)",
        "Board-Status auf Fertig gesetzt"
    };

    /// <summary>
    /// Lower ranks sort first: "in_progress" gives 0, "ready" 1, "inbox" 2, and any other status
    /// gives 9, so it sorts last.
    /// </summary>
    internal static int GetStatusSortRank(string status)
    {
        return status switch
        {
            "in_progress" => 0,
            "ready" => 1,
            "inbox" => 2,
            _ => 9
        };
    }

    public enum OffeneAngabenFilterMode
    {
        Alle,
        Offen,
        Eingetragen,
        Uebernommen
    }
}
