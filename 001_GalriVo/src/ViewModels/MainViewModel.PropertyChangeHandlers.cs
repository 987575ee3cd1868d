/*
 * Reacts to property changes that the CommunityToolkit source generator routes into these partial
 * On…Changed hooks. Selection changes go on to detail panels, diagrams, page chrome and the board
 * and chat forms. Running flags make dependent commands re-check CanExecute. SelectedBoardItem and
 * SelectedTask set each other; the toolkit skips assigning an equal value, so that loop ends after
 * one round.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;
using Microsoft.Web.WebView2.Wpf;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnAgentUsagePeriodIndexChanged(int value) => RebuildAgentUsageTable();

    partial void OnSelectedBoardItemChanged(object? value)
    {
        // Any non-task item, such as a delegation row, sets SelectedTask to null here.
        SelectedTask = value as TaskCardViewModel;
        // Choosing a delegation row selects its run on the Delegations page.
        if (value is DelegationProgress row)
        {
            OpenAgentRun(row);
        }
    }

    partial void OnSelectedTaskChanged(TaskCardViewModel? value)
    {
        // When a delegation row makes SelectedTask null, SelectedBoardItem still holds that row.
        // This guard keeps the row selected instead of clearing it; it clears the board selection
        // only when it was a task.
        if (value is not null || SelectedBoardItem is TaskCardViewModel)
        {
            SelectedBoardItem = value;
        }

        UpdateDetailPanel(value);
        UpdateTaskDiagram(value?.Task);
        UpdateActionButtons();

        if (IsBoardPage && value is not null)
        {
            // Edit mode is set before the form loads, so the hook below raises BoardTaskFormTitle
            // for the edit state.
            IsBoardTaskFormEditMode = true;
            LoadBoardTaskFormFromCard(value);
        }

        if (IsChatPage)
        {
            var taskId = value?.Id;
            // Ids are compared case-insensitively, and null equals null. Deselecting twice, or
            // selecting the same task under another casing, therefore does not reload the chat
            // context.
            if (!string.Equals(taskId, _lastChatContextTaskId, StringComparison.OrdinalIgnoreCase))
            {
                // The draft is saved while the previous task is still current, before the new
                // task's context replaces it; the id is recorded only afterwards.
                SavePromptCompilerDraftForCurrentTask();
                LoadChatTaskContext(value);
                _lastChatContextTaskId = taskId;
            }
        }

        OnPropertyChanged(nameof(HasSelectedTask));
        OnPropertyChanged(nameof(CanUseEditBoardTaskForm));
    }

    partial void OnIsBoardTaskFormEditModeChanged(bool value) => OnPropertyChanged(nameof(BoardTaskFormTitle));

    partial void OnSelectedProjectCardChanged(ProjectCardViewModel? value) => UpdateProjectDetail(value);

    partial void OnSelectedInstructionChanged(InstructionCardViewModel? value) => UpdateInstructionDetail(value);

    partial void OnSelectedNavItemChanged(NavItemViewModel? value)
    {
        // A null selection leaves the tool and settings flags and the page chrome as they were.
        if (value is null) return;
        IsToolsNavActive = false;
        IsEinstellungenNavActive = false;
        _activeWerkzeugNavItem = null;
        UpdateWerkzeugNavSelection();
        OnPropertyChanged(nameof(IsMehrSectionActive));
        UpdatePageChrome(value.Section);

        // In inspection mode only the chrome changes; no page data is loaded or refreshed.
        if (InspectionMode.Enabled)
        {
            return;
        }

        if (value.Section is BoardNavSection.Projekte or BoardNavSection.Archiv)
        {
            IsMehrNavExpanded = true;
        }

        // The archive loads lazily, only when it is still empty; later visits reuse the loaded
        // list.
        if (value.Section == BoardNavSection.Archiv && ArchivedTasks.Count == 0)
        {
            RefreshArchive();
        }

        if (value.Section == BoardNavSection.Projekte)
        {
            RefreshProjectMetadataAsync();
        }

        if (value.Section == BoardNavSection.Logs)
        {
            BuildLogs();
        }

        if (value.Section == BoardNavSection.Chat)
        {
            EnterChatPage();
        }
    }

    partial void OnSelectedArchivedTaskChanged(TaskCardViewModel? value) => UpdateArchiveDetail(value);

    partial void OnSelectedWerkzeugChanged(WerkzeugTool value)
    {
        UpdateWerkzeugNavSelection();
        NotifyWerkzeugVisibilityChanged();
        if (IsRagAnalyticsPage)
        {
            ApplyWerkzeugPageSubtitle();
        }
    }

    partial void OnPromptCompilerInputChanged(string value)
    {
        // Editing the input clears the compiled fingerprint unless the text matches, which marks
        // an earlier compile as stale.
        InvalidateCompiledFingerprintUnlessMatches(value);
        UpdateActionButtons();
        SchedulePromptCompilerDraftSave();
    }

    partial void OnPromptCompilerOutputChanged(string value) => OnPropertyChanged(nameof(HasCompiledPromptOutput));

    partial void OnIsPromptCompilerRunningChanged(bool value) => CompilePromptCommand.NotifyCanExecuteChanged();

    partial void OnSelectedCompileSecurityLevelChanged(CompileSecurityLevelOption? value)
    {
        if (value is null)
        {
            return;
        }

        // The chosen level is persisted, and the fingerprint is cleared unconditionally. Output
        // compiled under the old level counts as stale even when the input is unchanged, and the
        // status asks for a recompile.
        CompileSecuritySettingsStore.SaveLevel(value.Id);
        UpdateCompileSecurityLevelHint();
        _compiledInputFingerprint = null;
        PromptCompilerStatus = "Stufe „" + value.Label + "“ — bitte neu kompilieren, damit der Prompt passt.";
    }

    partial void OnYouTubeTranscriptSourceKindChanged(string value) =>
        OnPropertyChanged(nameof(IsYouTubeWhisperSource));

    partial void OnIsYouTubeTranscriptRunningChanged(bool value)
    {
        RunYouTubeTranscriptCommand.NotifyCanExecuteChanged();
        CancelYouTubeTranscriptCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsTextToSpeechRunningChanged(bool value) => RunTextToSpeechCommand.NotifyCanExecuteChanged();

    partial void OnIsHostingerDeployRunningChanged(bool value)
    {
        // All five deploy commands depend on the running flag, so each re-checks CanExecute when a
        // deploy starts or ends.
        HostingerApplySetupCommand.NotifyCanExecuteChanged();
        HostingerCompareCommand.NotifyCanExecuteChanged();
        HostingerSyncCommand.NotifyCanExecuteChanged();
        HostingerDeployCommand.NotifyCanExecuteChanged();
        HostingerAllInOneCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The pipeline, auto-fill and reset commands share this flag through CanRunSucheTest, so all
    /// three re-evaluate CanExecute when a run starts or ends; otherwise another button would stay
    /// enabled during the run.
    /// </summary>
    partial void OnIsSucheTestRunningChanged(bool value)
    {
        RunSucheTestFullPipelineCommand.NotifyCanExecuteChanged();
        RunSucheTestAutoFillCommand.NotifyCanExecuteChanged();
        ResetSucheTestCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The mail component is told when its page becomes active or inactive.
    /// </summary>
    partial void OnIsMailPageChanged(bool value) => Mail.SetPageActive(value);

    partial void OnOffeneAngabenFilterChanged(OffeneAngabenFilterMode value)
    {
        // The filter controls are refreshed first, then the groups are rebuilt for the new filter
        // mode.
        NotifyOffeneAngabenFilterUi();
        RebuildOffeneAngabenGruppen();
    }
}
