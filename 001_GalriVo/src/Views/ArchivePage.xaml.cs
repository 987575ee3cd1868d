/*
 * Code-behind for the archive view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GalriVo.Views;

public partial class ArchivePage : UserControl
{
    public ArchivePage()
    {
        InitializeComponent();
    }
}
