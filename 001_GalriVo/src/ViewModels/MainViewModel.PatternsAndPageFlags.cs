using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property named after each field, minus the underscore,
    /// raising change notifications for binding.
    /// </summary>
    [ObservableProperty]
    private bool _apiEnabled;

    /// <summary>
    /// Kept separately from the log text so the count can be shown without parsing that text.
    /// </summary>
    [ObservableProperty]
    private int _logEntryCount;

    /// <summary>
    /// Matches a task id anywhere inside free text, since it has no anchors: "T", three
    /// dash-separated two-digit groups, then an alphanumeric suffix, e.g. "T12-34-56-ab9". The
    /// leading "T" is case-sensitive.
    /// </summary>
    private static readonly Regex TaskIdInTextRegex = new(
        @"T\d{2}-\d{2}-\d{2}-[A-Za-z0-9]+",
        RegexOptions.Compiled);

    /// <summary>Seed-/Hauptaufgabe in "Detail" vs Prompt-Tags erkennen</summary>
    private static readonly Regex SeedMainTaskDetailRegex = new(
        @"^\s*(Hauptaufgabe|Main task)\s*:",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lazy capture with the surrounding \s* trims whitespace inside the tag. Without
    /// Singleline, a number spread over several lines does not match.
    /// </summary>
    private static readonly Regex DispatchPromptNummerRegex = new(
        @"<aufgabe-nummer>\s*(.+?)\s*</aufgabe-nummer>",
        RegexOptions.Compiled);

    /// <summary>
    /// Same rules as the number tag: the captured subject is trimmed and must sit on one line.
    /// </summary>
    private static readonly Regex DispatchPromptBetreffRegex = new(
        @"<aufgabe-betreff>\s*(.+?)\s*</aufgabe-betreff>",
        RegexOptions.Compiled);

    /// <summary>
    /// Null means no archived task is selected.
    /// </summary>
    [ObservableProperty]
    private TaskCardViewModel? _selectedArchivedTask;

    /// <summary>RAG-/Wissenspeicher-Analytik als eigene MainView-Seite</summary>
    [ObservableProperty]
    private bool _isRagAnalyticsPage;

    /// <summary>
    /// Savings figures are recomputed only when this page is switched on, so they are fresh each
    /// time it opens; switching the page off leaves them untouched. The tool visibility follows
    /// either way.
    /// </summary>
    partial void OnIsRagAnalyticsPageChanged(bool value)
    {
        NotifyWerkzeugVisibilityChanged();
        if (!value)
        {
            return;
        }

        RefreshRagAnalytics();
    }
}
