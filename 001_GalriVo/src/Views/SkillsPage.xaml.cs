/*
 * Code-behind for the skills page; it only loads the page's XAML.
 */
using GalriVo.Services;

namespace GalriVo.Views;

public partial class SkillsPage
{
    public SkillsPage()
    {
        InitializeComponent();
    }
}
