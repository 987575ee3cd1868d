/*
 * Pairs a task identifier with its display text for selection.
 */
namespace GalriVo.ViewModels;

public sealed class TranscriptDispatchTaskOption
{
    public required string Id { get; init; }

    public required string Display { get; init; }
}
