using System.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalriVo.ViewModels;

/// <summary>Plays the WAV file the speech output has just written, below the form.</summary>
public sealed partial class GeneratedAudioPlayerViewModel : ObservableObject, IDisposable
{
    private SoundPlayer? _player;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAudio))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private string? _filePath;

    public bool HasAudio => !string.IsNullOrWhiteSpace(FilePath);

    /// <summary>A missing or null path leaves the player empty.</summary>
    public void Load(string? path)
    {
        Dispose();
        FilePath = path is not null && File.Exists(path) ? path : null;
    }

    [RelayCommand(CanExecute = nameof(HasAudio))]
    private void Play()
    {
        _player ??= new SoundPlayer(FilePath!);
        _player.Play();
    }

    [RelayCommand]
    private void Stop() => _player?.Stop();

    public void Dispose()
    {
        _player?.Stop();
        _player?.Dispose();
        _player = null;
    }
}
