using System.Windows;
using System.Windows.Controls;
using GalriVo.ViewModels;

namespace GalriVo.Views;

public partial class TextReaderWindow : Window
{
    private readonly TextReaderViewModel _viewModel;
    /// <summary>
    /// Starts at -1 so the first valid highlight index, including 0, is never skipped as a repeat.
    /// </summary>
    private int _lastHighlightIndex = -1;

    public TextReaderWindow(string? initialText = null)
    {
        _viewModel = new TextReaderViewModel(initialText);
        DataContext = _viewModel;
        InitializeComponent();

        Loaded += (_, _) => ReaderTextBox.Focus();
        // Disposing on Closed ties the view model's lifetime to this window; it is not reused
        // after closing.
        Closed += (_, _) => _viewModel.Dispose();

        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TextReaderViewModel.HighlightCharIndex))
                UpdateReadingHighlight();
        };
    }

    /// <summary>
    /// Selects one character at the reading position and keeps it in view; negative indices and
    /// empty text leave the selection untouched.
    /// </summary>
    private void UpdateReadingHighlight()
    {
        var idx = _viewModel.HighlightCharIndex;
        if (idx < 0 || ReaderTextBox.Text.Length == 0)
            return;

        // Clamping to Length, not Length - 1, allows a caret after the last character; the
        // selection length then becomes 0.
        idx = Math.Clamp(idx, 0, ReaderTextBox.Text.Length);
        if (idx == _lastHighlightIndex)
            return;

        _lastHighlightIndex = idx;
        // The TextBox only shows its selection while it has focus, so focus is taken before
        // selecting.
        ReaderTextBox.Focus();
        ReaderTextBox.Select(idx, Math.Min(1, ReaderTextBox.Text.Length - idx));
        ReaderTextBox.CaretIndex = idx;
        ScrollCaretIntoView(idx);
    }

    private void ScrollCaretIntoView(int charIndex)
    {
        var lineIndex = ReaderTextBox.GetLineIndexFromCharacterIndex(charIndex);
        if (lineIndex < 0)
            return;

        var firstVisible = ReaderTextBox.GetFirstVisibleLineIndex();
        // Estimates visible lines as viewport height over font size, at least 1; e.g. 480 / 16
        // gives 30 lines.
        var linesPerPage = Math.Max(1, ReaderTextBox.ViewportHeight / ReaderTextBox.FontSize);
        // Keeps two lines of margin above and four below. ScrollToLine only brings the given line
        // into view, so the line four below the target is brought in; with firstVisible 10 and 30
        // lines per page, line 37 scrolls until line 41 is the last visible line.
        if (lineIndex < firstVisible + 2)
            ReaderTextBox.ScrollToLine(Math.Max(0, lineIndex - 2));
        else if (lineIndex > firstVisible + linesPerPage - 4)
            ReaderTextBox.ScrollToLine(Math.Min(ReaderTextBox.LineCount - 1, lineIndex + 4));
    }
}
