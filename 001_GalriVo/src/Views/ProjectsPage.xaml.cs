/*
 * Hosts its XAML layout only; no code-behind logic.
 */
using System.Windows.Controls;

namespace GalriVo.Views;

public partial class ProjectsPage : UserControl
{
    public ProjectsPage()
    {
        InitializeComponent();
    }
}
