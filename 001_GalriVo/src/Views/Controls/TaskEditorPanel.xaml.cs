/*
 * Loads the panel's XAML-declared layout; the code-behind adds no logic.
 */
using System.Windows.Controls;

namespace GalriVo.Views.Controls;

public partial class TaskEditorPanel : UserControl
{
    public TaskEditorPanel()
    {
        InitializeComponent();
    }
}
