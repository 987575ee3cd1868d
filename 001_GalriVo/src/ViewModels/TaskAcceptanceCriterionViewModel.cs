/*
 * Editable copy of an acceptance criterion, built empty or from a model and turned back into a new
 * model by ToModel.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public partial class TaskAcceptanceCriterionViewModel : ObservableObject
{
    public TaskAcceptanceCriterionViewModel()
    {
    }

    public TaskAcceptanceCriterionViewModel(TaskAcceptanceCriterion model)
    {
        Label = model.Label;
        IsRequired = model.Required;
        IsCompleted = model.Completed;
    }

    /// <summary>
    /// Returns a fresh model with the label trimmed, e.g. "  Tests ok " becomes "Tests ok".
    /// </summary>
    public TaskAcceptanceCriterion ToModel() => new()
    {
        Label = Label.Trim(),
        Required = IsRequired,
        Completed = IsCompleted,
    };

    [ObservableProperty]
    private string _label = "";

    [ObservableProperty]
    private bool _isRequired = true;

    [ObservableProperty]
    private bool _isCompleted;
}
