/*
 * One pipeline step with fixed key, label and hint, plus active and complete flags that are
 * observable and set independently.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalriVo.ViewModels;

public partial class TaskPipelineStepViewModel : ObservableObject
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Hint { get; init; } = "";

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isComplete;
}
