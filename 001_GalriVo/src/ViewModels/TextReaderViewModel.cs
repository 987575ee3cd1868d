/*
 * Backs a read-aloud view: bound properties hold the text, voice, speed and repeat flag, and each
 * change is forwarded to a private playback service through the generated change hooks. Commands
 * start, pause, stop and skip playback and set a status line. The service's state and
 * character-position events are marshalled through RunOnUi onto the captured context, where they
 * update the playing, paused and highlight properties. Shutdown unsubscribes before stopping and
 * disposing the service.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class TextReaderViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Captured in the constructor; null when no synchronization context exists there, in which
    /// case RunOnUi runs callbacks inline on the raising thread.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    private readonly TextReaderPlaybackService _playback = new();

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private string? _selectedVoice;

    [ObservableProperty]
    private double _speedMultiplier = 1.0;

    [ObservableProperty]
    private bool _isRepeatEnabled;

    [ObservableProperty]
    private string _statusText = "Text einfügen und Abspielen drücken.";

    [ObservableProperty]
    private int _highlightCharIndex;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isPaused;

    public ObservableCollection<TtsVoiceOption> Voices { get; } = [];

    /// <summary>
    /// Refreshes only because OnSpeedMultiplierChanged raises its notification; 1.5 shows as "1.5×"
    /// and 2 as "2.0×".
    /// </summary>
    public string SpeedDisplay => $"{SpeedMultiplier:0.0}×";

    public TextReaderViewModel(string? initialText = null)
    {
        // Must be read on the thread that builds the view model, so later posts land on that
        // thread.
        _uiContext = SynchronizationContext.Current;
        _playback.StateChanged += OnPlaybackStateChanged;
        _playback.CharacterPositionChanged += OnCharacterPositionChanged;

        // Assigning Text fires OnTextChanged, which hands the text to playback; null or
        // whitespace-only initial text leaves Text empty.
        RefreshVoices();
        if (!string.IsNullOrWhiteSpace(initialText))
            Text = initialText;
    }

    public void RefreshVoices()
    {
        var voices = TextToSpeechService.GetInstalledVoices();
        Voices.Clear();
        foreach (var v in voices)
            Voices.Add(v);

        // Keeps an existing choice across refreshes; otherwise it takes the default German voice,
        // then the first voice, and stays null with none installed.
        if (string.IsNullOrWhiteSpace(SelectedVoice))
            SelectedVoice = TextToSpeechService.PickDefaultGermanVoice(voices)?.VoiceName
                            ?? voices.FirstOrDefault()?.VoiceName;

        if (voices.Count == 0)
            StatusText = "Keine Windows-Stimme — Einstellungen → Zeit & Sprache → Sprache.";
    }

    [RelayCommand]
    private void Play()
    {
        // Empty text and missing voices are rejected before any playback call.
        if (string.IsNullOrWhiteSpace(Text))
        {
            StatusText = "Bitte zuerst Text einfügen.";
            return;
        }

        if (Voices.Count == 0)
        {
            MessageBox.Show(
                "Keine Windows-Sprachstimme gefunden.\n\n" +
                "Einstellungen → Zeit & Sprache → Sprache → Stimme hinzufügen.",
                "Vorlesen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Settings are pushed again although the change hooks already forward them, so each start
        // uses the current bound values.
        if (!string.IsNullOrWhiteSpace(SelectedVoice))
            _playback.SelectVoice(SelectedVoice);
        _playback.SpeedMultiplier = SpeedMultiplier;
        _playback.RepeatEnabled = IsRepeatEnabled;
        _playback.SetText(Text);
        _playback.Play();
        // With a UI context, IsPaused still shows the pre-Play state because state updates are
        // posted, so resuming from pause reports "Weiter …".
        StatusText = IsPaused ? "Weiter …" : "Liest vor …";
    }

    [RelayCommand]
    private void Pause()
    {
        _playback.Pause();
        StatusText = "Pausiert.";
    }

    [RelayCommand]
    private void Stop()
    {
        _playback.Stop();
        // Highlight is reset here directly instead of waiting for a position event.
        HighlightCharIndex = 0;
        StatusText = "Gestoppt.";
    }

    [RelayCommand]
    private void SkipBackward()
    {
        _playback.SkipBackward();
        StatusText = "10 Sekunden zurück.";
    }

    [RelayCommand]
    private void SkipForward()
    {
        _playback.SkipForward();
        StatusText = "10 Sekunden vor.";
    }

    private void OnPlaybackStateChanged(TextReaderPlaybackState state)
    {
        RunOnUi(() =>
        {
            // Any state other than Playing or Paused, such as Idle, clears both flags.
            IsPlaying = state == TextReaderPlaybackState.Playing;
            IsPaused = state == TextReaderPlaybackState.Paused;
            // With repeat on, an Idle state comes between passes, so the status is left as it is.
            if (state == TextReaderPlaybackState.Idle && !IsRepeatEnabled)
                StatusText = "Bereit.";
        });
    }

    private void OnCharacterPositionChanged(int charIndex)
    {
        RunOnUi(() => HighlightCharIndex = charIndex);
    }

    /// <summary>
    /// Edits reach playback even mid-read; highlight resets only when stopped, since during
    /// playback position events drive it.
    /// </summary>
    partial void OnTextChanged(string value)
    {
        _playback.SetText(value);
        if (!IsPlaying && !IsPaused)
            HighlightCharIndex = 0;
    }

    partial void OnSelectedVoiceChanged(string? value)
    {
        // Clearing the selection keeps the service's last voice rather than unsetting it.
        if (!string.IsNullOrWhiteSpace(value))
            _playback.SelectVoice(value);
    }

    partial void OnSpeedMultiplierChanged(double value)
    {
        _playback.SpeedMultiplier = value;
        OnPropertyChanged(nameof(SpeedDisplay));
    }

    partial void OnIsRepeatEnabledChanged(bool value)
    {
        _playback.RepeatEnabled = value;
    }

    /// <summary>
    /// Post is asynchronous, so updates apply after the raising call returns.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }

        _uiContext.Post(_ => action(), null);
    }

    public void Shutdown()
    {
        // Unsubscribing first keeps state events raised by Stop from reaching this view model.
        _playback.StateChanged -= OnPlaybackStateChanged;
        _playback.CharacterPositionChanged -= OnCharacterPositionChanged;
        _playback.Stop();
        _playback.Dispose();
    }

    public void Dispose() => Shutdown();
}
