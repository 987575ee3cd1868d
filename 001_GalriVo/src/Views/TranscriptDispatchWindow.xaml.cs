/*
 * Lets the user decide how a YouTube transcript is handed to an agent: attached to an existing
 * task or as a new task, with an instruction and an option to dispatch it right away. On Loaded
 * the form is filled from the archive item and from the main view model's task list. The radio
 * buttons switch which input group is enabled. Submit validates the active group and stores a
 * TranscriptDispatchOptions in Result before closing with DialogResult true. Cancel leaves Result
 * null.
 */
using System.Windows;
using GalriVo.Models;
using GalriVo.ViewModels;

namespace GalriVo.Views;

public partial class TranscriptDispatchWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly YouTubeTranscriptArchiveItemViewModel _item;
    private readonly string _body;

    public TranscriptDispatchOptions? Result { get; private set; }

    public TranscriptDispatchWindow(MainViewModel vm, YouTubeTranscriptArchiveItemViewModel item, string body)
    {
        _vm = vm;
        _item = item;
        _body = body;
        InitializeComponent();
        // Filling is deferred to Loaded, so the combos and text boxes created by
        // InitializeComponent already exist when they are set.
        Loaded += (_, _) => InitializeForm();
    }

    private void InitializeForm()
    {
        TranscriptSummaryText.Text = $"„{_item.Title}“ · {_item.SourceDisplay} · {_item.Language} · {_item.CreatedDisplay}";

        ExistingTaskCombo.ItemsSource = _vm.GetTranscriptDispatchTaskOptions();
        // With no tasks to choose from, the existing-task option is disabled and the new-task
        // radio is forced on, so Submit cannot end up on an empty combo.
        if (ExistingTaskCombo.Items.Count == 0)
        {
            ExistingTaskRadio.IsEnabled = false;
            NewTaskRadio.IsChecked = true;
            ExistingTaskRadio.IsChecked = false;
        }
        else if (_vm.SelectedTask is not null)
            ExistingTaskCombo.SelectedValue = _vm.SelectedTask.Id;
        else
            ExistingTaskCombo.SelectedIndex = 0;

        NewProjectCombo.ItemsSource = BoardProjects.All;
        NewProjectCombo.SelectedItem = "Transskript";

        var title = _item.Title.Trim();
        // Long video titles are cut to 120 characters, trailing spaces are trimmed and an ellipsis
        // is added, so a 150-character title becomes at most 121 characters.
        if (title.Length > 120)
            title = title[..120].TrimEnd() + "…";
        NewTitleBox.Text = title;
        NewDoneWhenBox.Text =
            "result enthält eine verständliche Zusammenfassung und Stichpunkte zum Transkript; keine offenen Rückfragen.";
        InstructionBox.Text =
            "Analysiere das beigefügte YouTube-Transkript: kurze Zusammenfassung, die wichtigsten Stichpunkte und was für mich relevant sein könnte.";

        // Runs once after the defaults are set, so the enabled state matches whichever radio ended
        // up checked.
        UpdateTargetPanels();
    }

    private void TargetRadio_Changed(object sender, RoutedEventArgs e) => UpdateTargetPanels();

    private void UpdateTargetPanels()
    {
        // The Changed handler can fire while the XAML is still loading, before these named
        // elements are assigned, so a call at that point is ignored.
        if (ExistingTaskRadio is null || NewTaskPanel is null)
            return;
        var existing = ExistingTaskRadio.IsChecked == true;
        ExistingTaskCombo.IsEnabled = existing;
        NewTaskPanel.IsEnabled = !existing;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        var instruction = InstructionBox.Text.Trim();
        // The instruction is checked first and applies to both targets; each failed check shows a
        // message and keeps the dialog open with Result unset.
        if (instruction.Length == 0)
        {
            MessageBox.Show(this, "Bitte eine Anweisung für den Agenten eingeben.", "Transkript",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (ExistingTaskRadio.IsChecked == true)
        {
            // Rejects both a missing selection and an empty id before building the existing-task
            // result.
            if (ExistingTaskCombo.SelectedValue is not string taskId || taskId.Length == 0)
            {
                MessageBox.Show(this, "Bitte eine bestehende Aufgabe wählen.", "Transkript",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Result = new TranscriptDispatchOptions
            {
                Target = TranscriptDispatchTarget.ExistingTask,
                ExistingTaskId = taskId,
                Instruction = instruction,
                DispatchNow = DispatchNowCheck.IsChecked == true,
            };
        }
        else
        {
            var title = NewTitleBox.Text.Trim();
            if (title.Length == 0)
            {
                MessageBox.Show(this, "Bitte einen Titel für die neue Aufgabe eingeben.", "Transkript",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An unparsable priority falls back to 3, and the value is then clamped to 1–9: "12"
            // gives 9, "0" gives 1, and "abc" gives 3.
            if (!int.TryParse(NewPriorityBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var priority))
                priority = 3;
            priority = Math.Clamp(priority, 1, 9);
            var doneWhen = NewDoneWhenBox.Text.Trim();
            if (doneWhen.Length == 0)
            {
                MessageBox.Show(this, "Bitte „Fertig wenn“ für die neue Aufgabe eingeben.", "Transkript",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Result = new TranscriptDispatchOptions
            {
                Target = TranscriptDispatchTarget.NewTask,
                NewTitle = title,
                NewProject = NewProjectCombo.SelectedItem as string ?? "Transskript",
                NewPriority = priority,
                NewDoneWhen = doneWhen,
                Instruction = instruction,
                DispatchNow = DispatchNowCheck.IsChecked == true,
            };
        }

        // Setting DialogResult on a modal window also closes it; Result is only set on this path.
        DialogResult = true;
        Close();
    }
}
