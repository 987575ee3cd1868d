/*
 * Code-behind for the mail page. It connects controls that cannot bind directly to the mail view
 * model taken from the main view model: the password box, the account kind list, column width and
 * clicks on mail items. It re-subscribes to the view model's password-cleared event whenever the
 * DataContext changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalriVo.Models;
using GalriVo.ViewModels;

namespace GalriVo.Views;

public partial class MailPage : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when the
    /// DataContext changes.
    /// </summary>
    private MailViewModel? _subscribedMail;

    public MailPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Fills the account kind list and selects Gmail each time the page loads.
            KindCombo.ItemsSource = new[]
            {
                MailAccountKind.Gmail,
                MailAccountKind.Gmx,
                MailAccountKind.Andere
            };
            KindCombo.SelectedItem = MailAccountKind.Gmail;
        };

        DataContextChanged += (_, _) => AttachMailViewModel();
    }

    private MailViewModel? Vm => (DataContext as MainViewModel)?.Mail;

    private void AttachMailViewModel()
    {
        // Unsubscribes the old view model first so a replaced one does not keep calling this page.
        if (_subscribedMail != null)
            _subscribedMail.EditorPasswordCleared -= OnEditorPasswordCleared;

        _subscribedMail = Vm;
        if (_subscribedMail != null)
            _subscribedMail.EditorPasswordCleared += OnEditorPasswordCleared;
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so clearing is pushed from the view model through this
    /// event.
    /// </summary>
    private void OnEditorPasswordCleared(object? sender, EventArgs e)
    {
        EditorPasswordBox.Password = "";
    }

    private void EditorPassword_Changed(object sender, RoutedEventArgs e)
    {
        // The password is passed in code on every change, because the box cannot bind it.
        if (Vm is null || sender is not PasswordBox box)
            return;

        Vm.SetEditorPassword(box.Password);
    }

    private void EditorKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Vm is null || KindCombo.SelectedItem is not MailAccountKind kind)
            return;

        // The kind is set before the command runs, so the command sees the new selection.
        Vm.EditorKind = kind;
        Vm.ApplyEditorKindCommand.Execute(null);
    }

    private void ColumnArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Vm?.SetColumnLayoutWidth(e.NewSize.Width);
    }

    private void MailItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not MailItemViewModel item || Vm is null)
            return;

        // Non-interactive entries do not open on click.
        if (!item.IsInteractiveMail)
            return;

        Vm.OpenMailCommand.Execute(item);
    }
}
