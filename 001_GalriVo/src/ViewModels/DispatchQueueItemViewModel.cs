/*
 * Immutable data for one queued order with its 1-based position out of Total, from which move
 * availability and the display lines are derived.
 */
namespace GalriVo.ViewModels;

/// <summary>Eine Zeile der Dispatch-Warteschlange: Aufträge in Warteschlangen-Reihenfolge.</summary>
public sealed class DispatchQueueItemViewModel
{
    public required string TaskId { get; init; }
    public required string Title { get; init; }
    public required string Project { get; init; }
    public required int Position { get; init; }
    public required int Total { get; init; }
    public required string EnqueuedDisplay { get; init; }

    /// <summary>
    /// Example: position 1 of 3 can only move down, and position 3 of 3 only up.
    /// </summary>
    public bool CanMoveUp => Position > 1;
    public bool CanMoveDown => Position < Total;
    public string DisplayLine => $"{Position}. {Title}";
    public string Subtitle => Project + " · eingereiht " + EnqueuedDisplay;
}
