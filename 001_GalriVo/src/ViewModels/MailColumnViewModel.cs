/*
 * Backs one mail column: an observable list of mail items plus account and status labels. HasMails
 * is derived from ShownCount and not from Mails.Count, so whoever fills the column must keep
 * ShownCount updated.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalriVo.ViewModels;

public sealed partial class MailColumnViewModel : ObservableObject
{
    public ObservableCollection<MailItemViewModel> Mails { get; } = new();

    [ObservableProperty]
    private string _accountId = "";

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _userName = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _emptyText = "";

    [ObservableProperty]
    private int _shownCount;

    [ObservableProperty]
    private bool _isInboxView = true;

    public bool HasMails => ShownCount > 0;

    /// <summary>
    /// The generated ShownCount setter calls this hook. A computed property raises no notification
    /// of its own, so HasMails has to be re-announced here.
    /// </summary>
    partial void OnShownCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasMails));
    }
}
