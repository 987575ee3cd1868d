using System.Speech.Synthesis;

namespace GalriVo.Services;

/// <summary>
/// Reads a text aloud with the Windows speech synthesis. Positions are character indices into the
/// text; since SAPI cannot seek, a skip or a new speed cancels the speech and starts it again at
/// the new index.
/// </summary>
public sealed class TextReaderPlaybackService : IDisposable
{
    /// <summary>About 150 words a minute at normal speed.</summary>
    private const double CharactersPerSecond = 15;
    private const int SkipSeconds = 10;

    private readonly object _gate = new();
    private readonly SpeechSynthesizer _synth = new();
    private Prompt? _current;
    private string _text = "";
    /// <summary>Index in the text where the current prompt starts; progress is relative to it.</summary>
    private int _offset;
    private int _position;
    private double _speedMultiplier = 1.0;
    private TextReaderPlaybackState _state = TextReaderPlaybackState.Idle;

    public event Action<TextReaderPlaybackState>? StateChanged;
    public event Action<int>? CharacterPositionChanged;

    public TextReaderPlaybackService()
    {
        _synth.SetOutputToDefaultAudioDevice();
        _synth.SpeakProgress += OnSpeakProgress;
        _synth.SpeakCompleted += OnSpeakCompleted;
    }

    public bool RepeatEnabled { get; set; }

    /// <summary>1.0 is the normal speed; SAPI's rate runs from a third (-10) to three times (10).</summary>
    public double SpeedMultiplier
    {
        get => _speedMultiplier;
        set
        {
            lock (_gate)
            {
                _speedMultiplier = value;
                if (_current is not null)
                    RestartAt(_position);
            }
        }
    }

    public void SelectVoice(string voiceName)
    {
        lock (_gate)
        {
            // An unknown or disabled voice keeps the one selected before.
            try
            {
                _synth.SelectVoice(voiceName);
            }
            catch
            {
                /* keep voice */
            }
        }
    }

    /// <summary>A changed text during playback is read on from the same index.</summary>
    public void SetText(string text)
    {
        lock (_gate)
        {
            if (text == _text)
                return;
            _text = text;
            _position = Math.Min(_position, _text.Length);
            if (_current is not null)
                RestartAt(_position);
        }
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_state == TextReaderPlaybackState.Playing || string.IsNullOrWhiteSpace(_text))
                return;

            if (_state == TextReaderPlaybackState.Paused && _current is not null)
                _synth.Resume();
            else
                Speak(_position >= _text.Length ? 0 : _position);
            SetState(TextReaderPlaybackState.Playing);
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_state != TextReaderPlaybackState.Playing)
                return;
            _synth.Pause();
            SetState(TextReaderPlaybackState.Paused);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            CancelCurrent();
            _position = 0;
            SetState(TextReaderPlaybackState.Idle);
        }
    }

    public void SkipBackward() => Skip(-1);

    public void SkipForward() => Skip(1);

    private void Skip(int direction)
    {
        lock (_gate)
        {
            var target = _position + direction * (int)(SkipSeconds * CharactersPerSecond * _speedMultiplier);
            RestartAt(Math.Clamp(target, 0, _text.Length));
            CharacterPositionChanged?.Invoke(_position);
        }
    }

    /// <summary>While paused, the new index is only kept; Play starts there.</summary>
    private void RestartAt(int index)
    {
        CancelCurrent();
        _position = index;
        if (_state == TextReaderPlaybackState.Playing)
            Speak(index);
    }

    private void Speak(int index)
    {
        // Starts at the beginning of the word the index falls into.
        while (index > 0 && index < _text.Length && !char.IsWhiteSpace(_text[index - 1]))
            index--;
        _offset = _position = index;
        _synth.Rate = Math.Clamp((int)Math.Round(10 * Math.Log(_speedMultiplier, 3)), -10, 10);
        _current = _synth.SpeakAsync(_text[index..]);
    }

    /// <summary>The prompt is forgotten first, so its cancelled completion is ignored.</summary>
    private void CancelCurrent()
    {
        if (_current is null)
            return;
        _current = null;
        // A paused synthesizer does not cancel until it runs again.
        if (_synth.State == SynthesizerState.Paused)
            _synth.Resume();
        _synth.SpeakAsyncCancelAll();
    }

    private void OnSpeakProgress(object? sender, SpeakProgressEventArgs e)
    {
        lock (_gate)
        {
            if (e.Prompt != _current)
                return;
            _position = _offset + e.CharacterPosition;
            CharacterPositionChanged?.Invoke(_position);
        }
    }

    /// <summary>At the end of the text, repeat goes through Idle and starts again at the beginning.</summary>
    private void OnSpeakCompleted(object? sender, SpeakCompletedEventArgs e)
    {
        lock (_gate)
        {
            if (e.Prompt != _current)
                return;
            _current = null;
            _position = 0;
            SetState(TextReaderPlaybackState.Idle);
            if (!RepeatEnabled || string.IsNullOrWhiteSpace(_text))
                return;
            Speak(0);
            SetState(TextReaderPlaybackState.Playing);
        }
    }

    private void SetState(TextReaderPlaybackState state)
    {
        if (_state == state)
            return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            CancelCurrent();
            _synth.SpeakProgress -= OnSpeakProgress;
            _synth.SpeakCompleted -= OnSpeakCompleted;
            _synth.Dispose();
        }
    }
}
