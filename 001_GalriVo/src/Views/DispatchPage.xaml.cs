/*
 * Hosts its XAML layout only; no code-behind logic.
 */
using System.Windows.Controls;

namespace GalriVo.Views;

public partial class DispatchPage : UserControl
{
    public DispatchPage()
    {
        InitializeComponent();
    }
}
