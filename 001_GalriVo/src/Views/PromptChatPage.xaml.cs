/*
 * Code-behind for the prompt chat page; it only loads the page's XAML.
 */
using GalriVo.Services;

namespace GalriVo.Views;

public partial class PromptChatPage
{
    public PromptChatPage()
    {
        InitializeComponent();
    }
}
