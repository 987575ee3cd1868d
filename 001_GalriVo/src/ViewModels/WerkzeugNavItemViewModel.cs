/*
 * Holds one navigation entry's icon, label, hint and bindable selection flag; Tool, Section and
 * Group are optional init-only references, null unless set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public partial class WerkzeugNavItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public WerkzeugTool? Tool { get; init; }

    public BoardNavSection? Section { get; init; }

    public WerkzeugNavGroup? Group { get; init; }

    public string Icon { get; init; } = "·";

    public string Label { get; init; } = "";

    public string Hint { get; init; } = "";
}
