/*
 * Holds read-only details of one running dispatch worker and joins its title and running text into
 * a single display line.
 */
namespace GalriVo.ViewModels;

public sealed class ActiveDispatchWorkerViewModel
{
    public required string TaskId { get; init; }
    public required string Title { get; init; }
    public required string Status { get; init; }
    public required string RunningDisplay { get; init; }
    public required string WorkerDataDir { get; init; }
    public string DisplayLine => $"{Title} · {RunningDisplay}";
}
