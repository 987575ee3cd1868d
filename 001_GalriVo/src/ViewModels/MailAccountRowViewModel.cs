/*
 * Holds one mail account's settings together with its latest fetch result for display. Only the
 * status text and last error raise change notifications. Fetch time and duration are plain
 * properties that the view does not hear about.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public sealed partial class MailAccountRowViewModel : ObservableObject
{
    public MailAccountSettings Account { get; }
    public DateTime? LastSuccessfulFetchLocal { get; set; }
    public TimeSpan? LastFetchDuration { get; set; }

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _lastError = "";

    public MailAccountRowViewModel(MailAccountSettings account)
    {
        Account = account;
    }
}
