/*
 * Three text reader playback states: Idle, Playing and Paused.
 */
namespace GalriVo.Services;

public enum TextReaderPlaybackState
{
    Idle = 0,
    Playing = 1,
    Paused = 2,
}
