/*
 * Shows one column per active mail account, filled from an IMAP-style mail source, with inbox tabs
 * split by classification verdict and a separate sent view. Refreshes come from page activation, a
 * five-minute timer, the Refresh command or saving an account. A shared gate and a pending-task
 * check keep inbox and sent refreshes from overlapping, while the accounts inside one refresh are
 * fetched in parallel. Fetch results go into per-account dictionaries through
 * InvokeOnViewModelThreadAsync, and RebuildColumns turns those caches, the selected tab and the
 * view into column contents. Sender allow/block, trash moves and the account editor change the
 * filter or store, then reclassify or reload without fetching again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public sealed partial class MailViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Holds accounts, passwords, filter settings and known contacts. It is read again on every
    /// reload, and passwords are looked up again for every column build and fetch.
    /// </summary>
    private readonly MailAccountStore _store;
    private readonly IMailSource _mailSource;
    /// <summary>
    /// Null when neither passed in nor implemented by the mail source. In that case CanMoveToTrash
    /// is always false.
    /// </summary>
    private readonly IMailTrashSource? _trashSource;
    /// <summary>
    /// Asked before every trash move, and the move goes ahead only on true. It defaults to a Yes/No
    /// message box whose default button is No.
    /// </summary>
    private readonly Func<string, bool> _confirmTrash;
    /// <summary>
    /// Started and stopped by SetPageActive. Each tick calls StartRefresh, which applies its own
    /// guards.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// A refresh starts only when TryBegin returns true. Both RefreshInboxAsync and
    /// RefreshSentAsync call End in their finally block.
    /// </summary>
    private readonly MailRefreshGate _refreshGate = new();
    /// <summary>
    /// Last started inbox or sent refresh. While it has not completed, neither start method
    /// launches another one.
    /// </summary>
    private Task? _refreshTask;
    /// <summary>
    /// Set by SetPageActive. While it is false, StartRefresh does nothing, and StartSentRefresh
    /// runs only under the test flag.
    /// </summary>
    private bool _pageActive;
    /// <summary>
    /// Set by the Refresh command and cleared when the inbox refresh ends. While it is set,
    /// ShouldRunArchiveForAccount returns true regardless of the six-hour interval.
    /// </summary>
    private bool _manualRefreshRequestsArchive;
    /// <summary>
    /// True from the start of a trash move until its finally block. CanMoveToTrash returns false
    /// meanwhile, so a second move cannot start during the dialog or the server call.
    /// </summary>
    private bool _isMovingToTrash;

    /// <summary>Vermerkt pro Postfach, wann die Kontaktsynchronisierung zuletzt lief.</summary>
    private readonly Dictionary<string, DateTime> _lastSentSyncUtc = new(StringComparer.Ordinal);
    /// <summary>
    /// Classified inbox items per account id. ApplyItemsFromCache merges these lists into
    /// _allItems. An entry is replaced on each progress batch, on success, on error rollback and on
    /// reclassification.
    /// </summary>
    private readonly Dictionary<string, List<ClassifiedMailItem>> _itemsByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// Sent headers per account, replaced by each successful sent fetch. They are read only while
    /// the sent view is shown.
    /// </summary>
    private readonly Dictionary<string, List<MailHeaderInfo>> _sentByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// Message of the last failed sent fetch per account. While an entry exists, the column shows
    /// only that text and no mails.
    /// </summary>
    private readonly Dictionary<string, string> _sentColumnErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced on every ReloadFromStore. Allow/block commands and the contact sync change this
    /// same instance in memory before saving it.
    /// </summary>
    private MailFilterSettings _filter = new();
    /// <summary>
    /// Captured at construction. InvokeOnViewModelThreadAsync posts work to it when called from
    /// another thread.
    /// </summary>
    private readonly SynchronizationContext? _syncContext;
    /// <summary>
    /// The thread that constructs the view model is treated as the UI thread. Every thread check in
    /// this class compares against this id.
    /// </summary>
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;

    /// <summary>
    /// One entry per active account in Accounts order. RebuildColumns reuses entries by index,
    /// trims them from the end and appends new ones rather than replacing the collection.
    /// </summary>
    public ObservableCollection<MailColumnViewModel> Columns { get; } = new();
    /// <summary>
    /// Every stored account, active or not. Columns, grid size and refresh only use the active
    /// ones.
    /// </summary>
    public ObservableCollection<MailAccountRowViewModel> Accounts { get; } = new();

    /// <summary>
    /// Changing it rebuilds all columns through OnSelectedTabChanged.
    /// </summary>
    [ObservableProperty]
    private MailListTab selectedTab = MailListTab.Wichtig;

    /// <summary>
    /// Changing it rebuilds the columns and re-evaluates the trash command, which needs the inbox
    /// view.
    /// </summary>
    [ObservableProperty]
    private MailMailboxView mailboxView = MailMailboxView.Posteingang;

    /// <summary>
    /// Column count from MailInboxLogic.ResolveMailboxColumnGrid, set in ApplyColumnGridLayout.
    /// </summary>
    [ObservableProperty]
    private int _columnUniformGridColumns = 1;

    /// <summary>
    /// Row count from the same grid calculation as the column count.
    /// </summary>
    [ObservableProperty]
    private int _columnUniformGridRows = 1;

    /// <summary>
    /// Last width passed to SetColumnLayoutWidth. The starting value 900 equals the threshold below
    /// which IsNarrowColumnLayout turns true.
    /// </summary>
    private double _columnLayoutWidth = 900.0;

    /// <summary>
    /// Counted over _allItems, so it covers all accounts, unlike the per-column lists. A change
    /// refreshes the tab captions.
    /// </summary>
    [ObservableProperty]
    private int wichtigCount;

    [ObservableProperty]
    private int unsicherCount;

    [ObservableProperty]
    private int aussortiertCount;

    /// <summary>
    /// True when at least one account is active. SetPageActive uses it to decide on an immediate
    /// refresh and on running the timer.
    /// </summary>
    [ObservableProperty]
    private bool hasAccounts;

    /// <summary>Zeigt den Bereich zur Postfachverwaltung.</summary>
    [ObservableProperty]
    private bool _isSetupExpanded;

    /// <summary>
    /// True only with at least one active account and a layout width under 900.
    /// </summary>
    [ObservableProperty]
    private bool _isNarrowColumnLayout;

    /// <summary>
    /// True for the whole run of RefreshInboxAsync or RefreshSentAsync.
    /// </summary>
    [ObservableProperty]
    private bool isRefreshing;

    /// <summary>
    /// Page-wide status. It shows store load messages, refresh totals, store errors and trash
    /// results.
    /// </summary>
    [ObservableProperty]
    private string statusLine = "";

    // Editor
    [ObservableProperty]
    private string editorFormStatusLine = "";

    /// <summary>
    /// Editor fields for one account. SaveAccount and TestConnection trim the text values before
    /// use.
    /// </summary>
    [ObservableProperty]
    private MailAccountKind editorKind;

    [ObservableProperty]
    private string editorDisplayName = "";

    [ObservableProperty]
    private string editorUserName = "";

    /// <summary>
    /// ClearEditor resets the editor to these same defaults. ApplyEditorKind overwrites server,
    /// port and trusted ids from a preset.
    /// </summary>
    [ObservableProperty]
    private string editorServer = "imap.gmail.com";

    [ObservableProperty]
    private int editorPort = 993;

    [ObservableProperty]
    private string editorTrustedAuth = "mx.google.com";

    /// <summary>
    /// Copied to the account's Active flag on save. Inactive accounts get no column and no fetch.
    /// </summary>
    [ObservableProperty]
    private bool editorActive = true;
    /// <summary>
    /// Null while creating an account. SaveAccount then creates a new GUID id, and TestConnection
    /// uses "test" instead.
    /// </summary>
    [ObservableProperty]
    private string? editingAccountId;

    // Reader
    [ObservableProperty]
    private bool _isMailReaderOpen;

    /// <summary>
    /// True from opening a mail until its body or error arrives.
    /// </summary>
    [ObservableProperty]
    private bool _isMailReaderLoading;

    [ObservableProperty]
    private string mailReaderBody = "";

    [ObservableProperty]
    private string mailReaderError = "";

    [ObservableProperty]
    private string mailReaderFromName = "";

    [ObservableProperty]
    private string mailReaderFromAddress = "";

    [ObservableProperty]
    private string mailReaderSubject = "";

    /// <summary>
    /// Formatted by MailInboxLogic.FormatMailDateForList relative to the moment the mail is opened.
    /// </summary>
    [ObservableProperty]
    private string mailReaderDate = "";

    /// <summary>
    /// Set only when the mail has at least one attachment, otherwise empty.
    /// </summary>
    [ObservableProperty]
    private string mailReaderAttachmentLine = "";

    /// <summary>
    /// Set only through SetEditorPassword, never from bindings. An empty value means no password
    /// was typed, and SaveAccount then keeps the stored password of an edited account.
    /// </summary>
    private string _editorPassword = "";

    /// <summary>Kennwortfeld in der View zurücksetzen.</summary>
    public event EventHandler? EditorPasswordCleared;

    /// <summary>Kennwort aus dem PasswordBox setzen (nie per Binding).</summary>
    public void SetEditorPassword(string? password) => _editorPassword = password ?? "";

    /// <summary>
    /// All accounts' inbox items merged newest first by ApplyItemsFromCache. It feeds the tab
    /// counts, the status line total and the check in CanMoveToTrash.
    /// </summary>
    private List<ClassifiedMailItem> _allItems = new();
    /// <summary>
    /// Mails moved to trash in this session, identified by account, folder/uid/uid-validity key and
    /// message id. Each time a fetch result or rollback list is stored, matching items are dropped,
    /// so a later fetch that still returns the mail does not show it again.
    /// </summary>
    private readonly HashSet<(string AccountId, MailMessageKey Key, string MessageId)> _movedToTrash = new();
    /// <summary>
    /// Accounts whose inbox fetch is running. Only accounts with a password are added, and the id
    /// is removed on success or failure.
    /// </summary>
    private readonly HashSet<string> _inboxFetchInProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// Accounts whose inbox fetch finished at least once, successfully or not. RebuildColumns uses
    /// it to choose between the "not fetched" text and the tab's empty text.
    /// </summary>
    private readonly HashSet<string> _inboxEverFetched = new(StringComparer.Ordinal);
    /// <summary>
    /// Sent counterpart of _inboxFetchInProgress, managed the same way by RefreshSentAsync and
    /// FetchSingleSentAsync.
    /// </summary>
    private readonly HashSet<string> _sentFetchInProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// Accounts with at least one finished sent fetch, successful or failed.
    /// </summary>
    private readonly HashSet<string> _sentEverFetched = new(StringComparer.Ordinal);

    /// <summary>Anzahl der Mails im Postfach bis zum letzten Zwischenstand.</summary>
    private readonly Dictionary<string, int> _inboxProgressMailCount = new(StringComparer.Ordinal);
    /// <summary>
    /// Accounts whose archive scan finished at least once. If an account is missing here, the next
    /// fetch scans its archive.
    /// </summary>
    private readonly HashSet<string> _archiveCompletedForAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// UTC end time of the last successful archive scan per account. It is compared against
    /// ArchiveRepeatInterval.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastArchiveCompletedUtc = new(StringComparer.Ordinal);

    /// <summary>Zuletzt geprüfte Postfach-Mails beim Durchsuchen älterer Mails.</summary>
    private readonly Dictionary<string, int> _archiveExaminedCount = new(StringComparer.Ordinal);

    /// <summary>Archiv-Treffer für Merge im Abruftakt (nicht doppelt laden).</summary>
    private readonly Dictionary<string, IReadOnlyList<MailHeaderInfo>> _archiveHeadersByAccount = new(StringComparer.Ordinal);

    /// <summary>
    /// Minimum gap between automatic archive scans of one account. A manual refresh ignores it.
    /// </summary>
    private static readonly TimeSpan ArchiveRepeatInterval = TimeSpan.FromHours(6);

    /// <summary>Abrufzähler pro Postfach — ältere Zwischenstände nach neuerem Abruf verwerfen.</summary>
    private readonly Dictionary<string, long> _inboxFetchEpochByAccount = new(StringComparer.Ordinal);

    /// <summary>Letzter Abrufzähler mit abgeschlossenem Merge pro Postfach.</summary>
    private readonly Dictionary<string, long> _inboxFetchFinishedEpochByAccount = new(StringComparer.Ordinal);

    /// <summary>
    /// Each dependency is optional and falls back to a new store, an IMAP source, the source's own
    /// trash support and a message box. The constructor loads the store at once, so accounts and
    /// cached columns exist before any page activation.
    /// </summary>
    public MailViewModel(
        MailAccountStore? store = null,
        IMailSource? mailSource = null,
        IMailTrashSource? trashSource = null,
        Func<string, bool>? confirmTrash = null)
    {
        _syncContext = SynchronizationContext.Current;
        _store = store ?? new MailAccountStore();
        _mailSource = mailSource ?? new ImapMailSource();
        _trashSource = trashSource ?? _mailSource as IMailTrashSource;
        _confirmTrash = confirmTrash ?? new Func<string, bool>(ConfirmTrash);
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5),
        };
        // The tick only calls StartRefresh, whose guards skip the run when the page is inactive,
        // the sent view is shown or a refresh is still running.
        _timer.Tick += (_, _) => StartRefresh();
        ReloadFromStore();
    }

    /// <summary>Nur im Postfächer-Oberflaechenzustand anmelden und abrufen.</summary>
    public void SetPageActive(bool active)
    {
        // An immediate refresh happens only in the inbox view. The timer still runs in the sent
        // view, but its StartRefresh returns early there.
        _pageActive = active;
        if (active && HasAccounts && IsInboxView)
        {
            StartRefresh();
        }
        if (active && HasAccounts)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>Verfügbare Breite für das Spaltenraster der Postfächer setzen.</summary>
    public void SetColumnLayoutWidth(double availableWidth)
    {
        _columnLayoutWidth = availableWidth;
        ApplyColumnGridLayout();
    }

    /// <summary>
    /// Only active accounts are counted, matching the columns RebuildColumns creates. For example,
    /// width 700 with two active accounts makes IsNarrowColumnLayout true, while zero active
    /// accounts keep it false at any width.
    /// </summary>
    private void ApplyColumnGridLayout()
    {
        var accountCount = Accounts.Count(a => a.Account.Active);
        var (columns, rows) = MailInboxLogic.ResolveMailboxColumnGrid(_columnLayoutWidth, accountCount);
        ColumnUniformGridColumns = columns;
        ColumnUniformGridRows = rows;
        IsNarrowColumnLayout = accountCount > 0 && _columnLayoutWidth < 900.0;
    }

    /// <summary>
    /// Counts all accounts, inactive ones included. The hint disappears as soon as one account is
    /// stored.
    /// </summary>
    public bool ShowSetupHint => !Accounts.Any();

    public bool MailReaderShowsError => !string.IsNullOrEmpty(MailReaderError);

    /// <summary>Titel im Postfach-Editor: Neu oder Bearbeiten.</summary>
    public bool IsEditingAccount => !string.IsNullOrWhiteSpace(EditingAccountId);

    public bool IsWichtigTab => SelectedTab == MailListTab.Wichtig;
    public bool IsUnsicherTab => SelectedTab == MailListTab.Unsicher;
    public bool IsAussortiertTab => SelectedTab == MailListTab.Aussortiert;

    public bool IsInboxView => MailboxView == MailMailboxView.Posteingang;
    public bool IsSentView => MailboxView == MailMailboxView.Gesendet;

    public string WichtigTabCaption => $"Wichtig ({WichtigCount})";
    public string UnsicherTabCaption => $"Unsicher ({UnsicherCount})";
    public string AussortiertTabCaption => $"Aussortiert ({AussortiertCount})";

    /// <summary>
    /// Replaces the filter, contacts and account rows with a fresh store snapshot, then rebuilds
    /// the columns from the cached items. No fetch starts here, and cached mails of accounts still
    /// present stay in place.
    /// </summary>
    public void ReloadFromStore()
    {
        var snapshot = _store.Load();
        _filter = snapshot.Filter;
        // Known contacts are attached to the filter instance. The sent-recipient sync later adds
        // to this same set through _filter.
        _filter.KnownContacts = snapshot.KnownContacts;
        if (!string.IsNullOrWhiteSpace(snapshot.LoadMessage))
        {
            StatusLine = snapshot.LoadMessage;
        }
        Accounts.Clear();
        foreach (var a in snapshot.Accounts)
        {
            Accounts.Add(new MailAccountRowViewModel(a));
        }
        // Inactive accounts do not count. With only inactive ones, HasAccounts is false and no
        // refresh or timer runs.
        HasAccounts = Accounts.Any(a => a.Account.Active);
        // Ohne aktive Postfächer bleibt nur der Editor sichtbar (einspaltiger Inhalt).
        if (!Accounts.Any())
        {
            // This method only ever expands the setup area and never collapses it. Collapsing
            // happens in SaveAccount or through ToggleSetup.
            IsSetupExpanded = true;
        }
        else if (!IsSetupExpanded && !Accounts.Any(a => a.Account.Active))
        {
            IsSetupExpanded = true;
        }
        OnPropertyChanged(nameof(ShowSetupHint));
        RebuildColumns();
        UpdateTabCaptions();
    }

    private void UpdateTabCaptions()
    {
        OnPropertyChanged(nameof(WichtigTabCaption));
        OnPropertyChanged(nameof(UnsicherTabCaption));
        OnPropertyChanged(nameof(AussortiertTabCaption));
    }

    [RelayCommand]
    private void SelectTab(string tab)
    {
        // Any other text, including null, selects the Wichtig tab.
        SelectedTab = tab switch
        {
            "Unsicher" => MailListTab.Unsicher,
            "Aussortiert" => MailListTab.Aussortiert,
            _ => MailListTab.Wichtig,
        };
    }

    [RelayCommand]
    private void SelectMailboxView(string view)
    {
        // Only "Gesendet", compared case-insensitively, selects the sent view. Any other value
        // selects the inbox.
        var next = string.Equals(view, "Gesendet", StringComparison.OrdinalIgnoreCase)
            ? MailMailboxView.Gesendet
            : MailMailboxView.Posteingang;
        // Selecting the current view again is a no-op, so it does not start another sent fetch.
        if (MailboxView == next)
        {
            return;
        }

        MailboxView = next;
        if (MailboxView == MailMailboxView.Gesendet)
        {
            // Every switch to the sent view starts a sent fetch. Switching back to the inbox only
            // rebuilds from the cache through OnMailboxViewChanged.
            StartSentRefresh();
        }
    }

    [RelayCommand]
    private void ToggleSetup()
    {
        IsSetupExpanded = !IsSetupExpanded;
    }

    /// <summary>
    /// Recomputes the tab counts from _allItems, then fills one column per active account. For each
    /// column the checks run in this order: missing password, then the sent view (error text,
    /// otherwise the list), then the inbox list of the selected tab. Columns are reused by index,
    /// and surplus ones are removed from the end.
    /// </summary>
    private void RebuildColumns()
    {
        MailInboxLogic.Partition(_allItems, out var wichtig, out var unsicher, out var aussortiert);
        WichtigCount = wichtig.Count;
        UnsicherCount = unsicher.Count;
        AussortiertCount = aussortiert.Count;

        var activeAccounts = Accounts.Where(a => a.Account.Active).ToList();
        // Covers inactive accounts too. Account ids must be unique, because ToDictionary throws on
        // a duplicate key.
        var names = Accounts.ToDictionary(x => x.Account.Id, x => x.Account.DisplayName);

        while (Columns.Count > activeAccounts.Count)
        {
            Columns.RemoveAt(Columns.Count - 1);
        }

        for (var i = 0; i < activeAccounts.Count; i++)
        {
            var accountRow = activeAccounts[i];
            var col = i < Columns.Count ? Columns[i] : new MailColumnViewModel();
            if (i >= Columns.Count)
            {
                Columns.Add(col);
            }

            col.AccountId = accountRow.Account.Id;
            col.DisplayName = accountRow.Account.DisplayName;
            col.UserName = accountRow.Account.UserName;
            col.IsInboxView = IsInboxView;

            // The password is checked on every rebuild. Without one, the column shows the hint and
            // no mails, even if the cache still holds items.
            var hasPassword = !string.IsNullOrEmpty(_store.GetPassword(accountRow.Account.Id));
            if (!hasPassword)
            {
                col.EmptyText = "Kennwort fehlt — unter ‚Postfächer verwalten‘ eintragen.";
                col.Mails.Clear();
                col.ShownCount = 0;
                continue;
            }

            if (IsSentView)
            {
                var aid = accountRow.Account.Id;
                var sentStillFetching = _sentFetchInProgress.Contains(aid);
                var sentEverFetched = _sentEverFetched.Contains(aid);
                _sentByAccount.TryGetValue(aid, out var sent);
                sent ??= new List<MailHeaderInfo>();

                // A stored sent error takes precedence over any list fetched earlier for that
                // account.
                if (_sentColumnErrors.TryGetValue(accountRow.Account.Id, out var sentError))
                {
                    col.StatusText = sentError;
                    col.EmptyText = sentError;
                    col.Mails.Clear();
                    col.ShownCount = 0;
                    continue;
                }

                col.StatusText = sentStillFetching ? StatusFetching : accountRow.StatusText;
                // The fetching text appears only before the first sent result of the account. Once
                // any fetch has finished, an empty list shows the plain empty text even while a
                // new fetch runs.
                if (sentStillFetching && sent.Count == 0 && !sentEverFetched)
                {
                    col.EmptyText = EmptyFetching;
                }
                else if (!sentEverFetched && sent.Count == 0)
                {
                    col.EmptyText = EmptyNotFetched;
                }
                else
                {
                    col.EmptyText = "Keine gesendeten Mails.";
                }

                col.Mails.Clear();
                foreach (var m in sent.OrderByDescending(m => m.Date))
                {
                    // Sent mails are not classified. Each one gets the same placeholder
                    // classification with verdict Unsicher and no reasons.
                    var cls = new MailClassification(
                        MailVerdict.Unsicher,
                        MailKind.Unbekannt,
                        MailAuthResult.Unbekannt,
                        Array.Empty<string>());
                    col.Mails.Add(new MailItemViewModel(
                        m,
                        cls,
                        names.GetValueOrDefault(accountRow.Account.Id) ?? accountRow.Account.Id,
                        true,
                        false,
                        false));
                }

                col.ShownCount = col.Mails.Count;
                continue;
            }

            var inboxAccountId = accountRow.Account.Id;
            var stillFetching = _inboxFetchInProgress.Contains(inboxAccountId);
            var everFetched = _inboxEverFetched.Contains(inboxAccountId);
            if (!_itemsByAccount.TryGetValue(inboxAccountId, out var accountItems))
            {
                accountItems = [];
            }
            var archiveExamined = _archiveExaminedCount.GetValueOrDefault(inboxAccountId);
            // While fetching, the archive progress wins over the batch count. With 120 headers
            // examined the text reads "(120 geprüft)"; otherwise 35 recent mails give "(35
            // Mails)"; without either, the plain fetching text shows. When no fetch is running,
            // the account row's own status is shown.
            col.StatusText = stillFetching
                ? archiveExamined > 0
                    ? $"Ältere Mails werden durchsucht … ({archiveExamined} geprüft)"
                    : _inboxProgressMailCount.TryGetValue(inboxAccountId, out var pc) && pc > 0
                        ? $"Abruf läuft … ({pc} Mails)"
                        : StatusFetching
                : accountRow.StatusText;
            // The default arm covers Aussortiert, so every verdict other than the two named ones
            // ends up there.
            IEnumerable<ClassifiedMailItem> tabItems = SelectedTab switch
            {
                MailListTab.Wichtig => accountItems.Where(i => i.Classification.Verdict == MailVerdict.Wichtig),
                MailListTab.Unsicher => accountItems.Where(i => i.Classification.Verdict == MailVerdict.Unsicher),
                _ => accountItems.Where(i => i.Classification.Verdict == MailVerdict.Aussortiert),
            };

            var colEmpty = SelectedTab switch
            {
                MailListTab.Wichtig => "Keine wichtigen Mails.",
                MailListTab.Unsicher => "Keine unsicheren Mails.",
                _ => "Keine aussortierten Mails.",
            };
            // The same three-way rule as in the sent view: fetching text before the first result,
            // "not fetched" when nothing has ever finished, and the tab's empty text otherwise.
            if (stillFetching && accountItems.Count == 0 && !everFetched)
            {
                col.EmptyText = EmptyFetching;
            }
            else if (!everFetched && accountItems.Count == 0)
            {
                col.EmptyText = EmptyNotFetched;
            }
            else
            {
                col.EmptyText = colEmpty;
            }

            // Newest first, across recent and archive-range items alike.
            var tabItemsList = tabItems.OrderByDescending(x => x.Mail.Date).ToList();
            // Both branches clear the column and refill it with the same items and at most one
            // archive separator.
            if (stillFetching && tabItemsList.Count > 0)
            {
                MergeColumnMails(col, tabItemsList, names, showArchiveSeparator: SelectedTab == MailListTab.Wichtig);
            }
            else
            {
                col.Mails.Clear();
                var separatorShown = false;
                foreach (var cls in tabItemsList)
                {
                    // Only the Wichtig tab gets a separator. It is inserted once, before the first
                    // archive-range item in date order.
                    if (SelectedTab == MailListTab.Wichtig && cls.IsArchiveRange && !separatorShown)
                    {
                        col.Mails.Add(MailItemViewModel.CreateArchiveSeparator());
                        separatorShown = true;
                    }

                    col.Mails.Add(new MailItemViewModel(
                        cls.Mail,
                        cls.Classification,
                        names.GetValueOrDefault(cls.Mail.AccountId) ?? cls.Mail.AccountId,
                        false,
                        cls.IsArchiveRange,
                        false));
                }
            }

            // Separators are not counted. For example, five mails plus one separator give 5.
            col.ShownCount = col.Mails.Count(m => !m.IsArchiveSeparator);
        }

        // The grid is recalculated here because the number of active accounts may have changed
        // since the last layout.
        ApplyColumnGridLayout();
    }

    /// <summary>
    /// Copies the list, so later RemoveAll calls on _allItems do not touch the caller's list.
    /// </summary>
    private void ApplyItems(IReadOnlyList<ClassifiedMailItem> items)
    {
        _allItems = items.ToList();
        RebuildColumns();
    }

    /// <summary>
    /// Flattens every account's cached list into one list ordered newest first, then rebuilds all
    /// columns.
    /// </summary>
    private void ApplyItemsFromCache()
    {
        var merged = _itemsByAccount.Values
            .SelectMany(v => v)
            .OrderByDescending(c => c.Mail.Date)
            .ToList();
        ApplyItems(merged);
    }

    private const string StatusFetching = "Abruf läuft …";
    private const string MailReaderLoadError = "Die Mail konnte nicht geladen werden.";
    private const string EmptyNotFetched = "Noch nicht abgerufen.";
    private const string EmptyFetching = "Mails werden abgerufen …";

    /// <summary>
    /// Clears the column and refills it in the given order, putting a single separator before the
    /// first archive-range item when showArchiveSeparator is true.
    /// </summary>
    private static void MergeColumnMails(
        MailColumnViewModel column,
        IReadOnlyList<ClassifiedMailItem> orderedItems,
        IReadOnlyDictionary<string, string> names,
        bool showArchiveSeparator)
    {
        column.Mails.Clear();
        var separatorShown = false;
        for (var i = 0; i < orderedItems.Count; i++)
        {
            var cls = orderedItems[i];
            if (showArchiveSeparator && cls.IsArchiveRange && !separatorShown)
            {
                column.Mails.Add(MailItemViewModel.CreateArchiveSeparator());
                separatorShown = true;
            }

            var name = names.GetValueOrDefault(cls.Mail.AccountId) ?? cls.Mail.AccountId;
            column.Mails.Add(new MailItemViewModel(
                cls.Mail,
                cls.Classification,
                name,
                false,
                cls.IsArchiveRange,
                false));
        }
    }

    /// <summary>
    /// Uses German number formatting with at most one decimal. For example, 14:05:09 with 12.5
    /// seconds gives "Zuletzt abgerufen um 14:05:09 (12,5 s).", and 3.0 seconds prints as "3".
    /// </summary>
    private static string FormatLastFetchStatus(DateTime fetchLocal, TimeSpan duration) =>
        $"Zuletzt abgerufen um {fetchLocal:HH:mm:ss} ({duration.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))} s).";

    /// <summary>
    /// Bumps the account's counter, so the first fetch gets 1 and the next gets 2. It also drops
    /// the finished marker so progress of the new epoch is accepted.
    /// </summary>
    private long BeginInboxFetchEpoch(string accountId)
    {
        _inboxFetchEpochByAccount.TryGetValue(accountId, out var epoch);
        epoch++;
        _inboxFetchEpochByAccount[accountId] = epoch;
        _inboxFetchFinishedEpochByAccount.Remove(accountId);
        return epoch;
    }

    /// <summary>
    /// After this call, progress callbacks carrying the same epoch are rejected by
    /// ShouldAcceptInboxFetchProgress.
    /// </summary>
    private void MarkInboxFetchFinished(string accountId, long fetchEpoch) =>
        _inboxFetchFinishedEpochByAccount[accountId] = fetchEpoch;

    /// <summary>
    /// Accepts progress only from the newest fetch while it is unfinished. For example, a late
    /// batch from epoch 1 after epoch 2 began is rejected, and so is a batch from epoch 2 that
    /// arrives after epoch 2 was marked finished.
    /// </summary>
    private bool ShouldAcceptInboxFetchProgress(string accountId, long fetchEpoch) =>
        _inboxFetchEpochByAccount.TryGetValue(accountId, out var currentEpoch)
        && currentEpoch == fetchEpoch
        && (!_inboxFetchFinishedEpochByAccount.TryGetValue(accountId, out var finishedEpoch)
            || finishedEpoch != fetchEpoch);

    /// <summary>
    /// Merges recent and kept archive headers through MailInboxLogic.MergeRecentAndArchive, drops
    /// trashed mails, stores the result as the account's list and redraws everything. With
    /// stillFetching true it records progress counters for the status text. With false it clears
    /// them and stamps the last successful fetch time.
    /// </summary>
    private void ApplyInboxProgress(
        string accountId,
        IReadOnlyList<MailHeaderInfo> recentMails,
        IReadOnlyList<MailHeaderInfo> keptArchiveMails,
        MailAccountRowViewModel row,
        bool stillFetching,
        MailFetchTimingSession? timing,
        int archiveExaminedCount = 0)
    {
        var classifySw = Stopwatch.StartNew();
        var merged = MailInboxLogic.MergeRecentAndArchive(recentMails, keptArchiveMails, _filter);
        if (timing is not null)
        {
            // Classification time is added up over every progress batch and the final call of the
            // same fetch.
            timing.ClassifyDisplayMs += classifySw.ElapsedMilliseconds;
        }

        _itemsByAccount[accountId] = merged.Where(i => !WasMovedToTrash(i.Mail)).ToList();
        if (stillFetching)
        {
            // This is the size of the latest batch, shown as the running mail count in the column
            // status.
            _inboxProgressMailCount[accountId] = recentMails.Count;
            if (archiveExaminedCount > 0)
            {
                _archiveExaminedCount[accountId] = archiveExaminedCount;
            }
        }
        else
        {
            _inboxProgressMailCount.Remove(accountId);
            _archiveExaminedCount.Remove(accountId);
        }

        // Redraws every account from the cache, not only this one, because the tab counts span all
        // accounts.
        ApplyItemsFromCache();
        if (!stillFetching)
        {
            row.LastSuccessfulFetchLocal = DateTime.Now;
            // On the success path LastFetchDuration has just been set, so the status shows time
            // and duration. If it is still null, the previous status text stays.
            if (row.LastFetchDuration is { } duration)
            {
                row.StatusText = FormatLastFetchStatus(row.LastSuccessfulFetchLocal.Value, duration);
            }
        }
    }

    /// <summary>
    /// In the sent view this only refetches sent mails. In the inbox view it forces an archive scan
    /// for the run it starts. If an inbox refresh is already running, no new one starts, but
    /// accounts that refresh has not yet checked also see the flag until its finally block clears
    /// it.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        if (IsSentView)
        {
            StartSentRefresh();
            return;
        }

        _manualRefreshRequestsArchive = true;
        StartRefresh();
    }

    /// <summary>Fire-and-forget Hintergrundabfrage (Fenster bereits angezeigt).</summary>
    public void StartRefresh()
    {
        // Guards run in order: page active, an active account, inbox view, no running task, then
        // the gate. Any failed guard returns silently.
        if (!_pageActive) return;
        if (!Accounts.Any(a => a.Account.Active)) return;
        if (IsSentView) return;
        if (_refreshTask is { IsCompleted: false }) return;
        if (!_refreshGate.TryBegin()) return;

        _refreshTask = RefreshInboxAsync();
    }

    /// <summary>
    /// Unlike StartRefresh, this does not check the view, so it also runs when called from the
    /// inbox view.
    /// </summary>
    public void StartSentRefresh()
    {
        if (!_pageActive && !IsSentRefreshForTests) return;
        if (!Accounts.Any(a => a.Account.Active)) return;
        if (_refreshTask is { IsCompleted: false }) return;
        if (!_refreshGate.TryBegin()) return;

        _refreshTask = RefreshSentAsync();
    }

    /// <summary>Abruf der gesendeten Mails ohne Fenster erzwingen (Tests).</summary>
    internal bool IsSentRefreshForTests { get; set; }

    /// <summary>
    /// Marks every active account that has a password as fetching, redraws once, then fetches all
    /// accounts in parallel and writes a summary line. Per-account failures are handled inside
    /// FetchSingleInboxAsync, so this catch only sees errors outside those calls.
    /// </summary>
    private async Task RefreshInboxAsync()
    {
        try
        {
            IsRefreshing = true;
            var activeAccounts = Accounts.Where(a => a.Account.Active).ToList();
            if (activeAccounts.Count == 0)
            {
                HasAccounts = false;
                return;
            }

            HasAccounts = true;
            var successCount = 0;

            foreach (var row in activeAccounts)
            {
                // Accounts without a password are not marked as fetching. FetchSingleInboxAsync
                // therefore returns at once for them, and they never count as a success.
                var hasPassword = !string.IsNullOrEmpty(_store.GetPassword(row.Account.Id));
                if (!hasPassword)
                {
                    row.StatusText = "Kennwort fehlt — bitte im Postfach-Formular eintragen.";
                    continue;
                }

                _inboxFetchInProgress.Add(row.Account.Id);
            }

            StatusLine = StatusFetching;
            // This draws the fetching texts before any network call begins.
            await InvokeOnViewModelThreadAsync(RebuildColumns);

            // onSuccess is only invoked inside a UI-thread action, so successCount is incremented
            // on that thread.
            var inboxTasks = activeAccounts
                .Select(row => FetchSingleInboxAsync(row, () => successCount++))
                .ToArray();
            await Task.WhenAll(inboxTasks);

            // The mail count comes from _allItems and therefore includes cached mails of accounts
            // whose fetch failed and were rolled back.
            await InvokeOnViewModelThreadAsync(() =>
                StatusLine = $"{_allItems.Count} Nachrichten aus {successCount} von {activeAccounts.Count} Postfach/Postfächern.");
        }
        catch (Exception)
        {
            await InvokeOnViewModelThreadAsync(() => StatusLine = "Abruf fehlgeschlagen.");
        }
        finally
        {
            // Runs on every exit, including the early return without active accounts. It clears
            // the archive request and releases the gate.
            IsRefreshing = false;
            _manualRefreshRequestsArchive = false;
            _refreshGate.End();
        }
    }

    /// <summary>
    /// Fetches one account's recent mails with progress, optionally scans the archive, then stores
    /// the final list on the UI thread. After that it runs the daily sent-recipient sync and
    /// reclassifies. On a fetch error it restores the previous list and skips the sync. The account
    /// must already be in _inboxFetchInProgress.
    /// </summary>
    private async Task FetchSingleInboxAsync(
        MailAccountRowViewModel row,
        Action onSuccess)
    {
        var accountId = row.Account.Id;
        if (!_inboxFetchInProgress.Contains(accountId))
        {
            return;
        }

        IReadOnlyList<MailHeaderInfo> mails = Array.Empty<MailHeaderInfo>();
        var timing = MailFetchTimingSession.Begin(row.Account.Kind);
        var fetchSw = Stopwatch.StartNew();
        long fetchEpoch = 0;
        List<ClassifiedMailItem>? lastGoodItems = null;
        try
        {
            // The epoch is taken on the UI thread, so the counter dictionaries are only touched
            // there. fetchEpoch stays 0 until the callback has run, and no accepted epoch is 0.
            // The list shown before this fetch is kept for the error path.
            await InvokeOnViewModelThreadAsync(() =>
            {
                fetchEpoch = BeginInboxFetchEpoch(accountId);
                lastGoodItems = _itemsByAccount.GetValueOrDefault(accountId);
            });
            var password = _store.GetPassword(accountId);

            IReadOnlyList<MailHeaderInfo> recentMails = Array.Empty<MailHeaderInfo>();
            // The source calls this with a batch of headers. The selector is built from the
            // current filter on the UI thread while the caller waits, and it matches nothing if
            // building never runs.
            Func<IReadOnlyList<MailHeaderInfo>, Func<MailHeaderInfo, bool>?> selectorFactory = headers =>
            {
                Func<MailHeaderInfo, bool>? selector = _ => false;
                InvokeOnViewModelThreadAsync(() => selector = MailInboxLogic.BuildPreviewNeedSelector(headers, _filter))
                    .GetAwaiter()
                    .GetResult();
                return selector;
            };

            mails = await _mailSource.FetchInboxAsync(
                row.Account,
                password,
                14,
                200,
                CancellationToken.None,
                new Progress<IReadOnlyList<MailHeaderInfo>>(list =>
                {
                    recentMails = list;
                    if (Environment.CurrentManagedThreadId == _uiThreadId)
                    {
                        if (ShouldAcceptInboxFetchProgress(accountId, fetchEpoch))
                        {
                            ApplyInboxProgress(accountId, recentMails, Array.Empty<MailHeaderInfo>(), row, true, timing);
                        }

                        return;
                    }

                    InvokeOnViewModelThreadAsync(() =>
                    {
                        if (ShouldAcceptInboxFetchProgress(accountId, fetchEpoch))
                        {
                            ApplyInboxProgress(accountId, recentMails, Array.Empty<MailHeaderInfo>(), row, true, timing);
                        }
                    }).GetAwaiter().GetResult();
                }),
                selectorFactory,
                timing);
            // The returned list replaces whatever the last progress batch delivered.
            recentMails = mails;

            // An archive failure is swallowed, so the recent list still counts as a successful
            // fetch. Its duration includes any time spent in the archive scan.
            if (ShouldRunArchiveForAccount(accountId))
            {
                try
                {
                    // The progress callback updates the examined count and redraws. The selector
                    // marks headers that the current filter classifies as Wichtig.
                    var archiveHeaders = await _mailSource.FetchInboxArchiveAsync(
                        row.Account,
                        password,
                        CancellationToken.None,
                        new Progress<MailArchiveFetchProgress>(batch =>
                        {
                            void Apply()
                            {
                                _archiveExaminedCount[accountId] = batch.ExaminedCount;
                                RebuildColumns();
                            }

                            if (Environment.CurrentManagedThreadId == _uiThreadId)
                            {
                                Apply();
                            }
                            else
                            {
                                InvokeOnViewModelThreadAsync(Apply).GetAwaiter().GetResult();
                            }
                        }),
                        headers =>
                        {
                            Func<MailHeaderInfo, bool> selector = _ => false;
                            void BuildSelector()
                            {
                                var important = headers
                                    .Where(h => MailClassifier.Classify(h, _filter).Verdict == MailVerdict.Wichtig)
                                    .Select(h => h.MessageId)
                                    .ToHashSet(StringComparer.Ordinal);
                                // Matching is by MessageId with an ordinal comparison, so headers
                                // that share a message id are selected together.
                                selector = h => important.Contains(h.MessageId);
                            }

                            if (Environment.CurrentManagedThreadId == _uiThreadId)
                            {
                                BuildSelector();
                            }
                            else
                            {
                                InvokeOnViewModelThreadAsync(BuildSelector).GetAwaiter().GetResult();
                            }

                            return selector;
                        },
                        timing);
                    // Results and completion time are stored only after a scan that did not throw,
                    // so a failed scan is retried on the next fetch.
                    await InvokeOnViewModelThreadAsync(() =>
                    {
                        _archiveHeadersByAccount[accountId] = archiveHeaders;
                        _archiveCompletedForAccount.Add(accountId);
                        _lastArchiveCompletedUtc[accountId] = DateTime.UtcNow;
                    });
                }
                catch
                {
                    // Archiv ignorieren — Liste ist bereits sichtbar.
                }
            }
        }
        catch (Exception ex)
        {
            // Marks the epoch finished so late progress batches are dropped. It shows the error
            // with the last success time ("HH:mm", or a dash if there was none), marks the account
            // as fetched and clears its progress counters.
            await InvokeOnViewModelThreadAsync(() =>
            {
                MarkInboxFetchFinished(accountId, fetchEpoch);
                var lastOkText = row.LastSuccessfulFetchLocal is { } last
                    ? last.ToString("HH:mm")
                    : "—";
                row.LastError = ex.Message;
                row.StatusText = $"{ex.Message} — Stand von {lastOkText}";
                _inboxFetchInProgress.Remove(accountId);
                _inboxProgressMailCount.Remove(accountId);
                _archiveExaminedCount.Remove(accountId);
                _inboxEverFetched.Add(accountId);
                // Progress batches may have shown part of the new list; the list of the last good
                // fetch comes back, as the status line says.
                if (lastGoodItems is null)
                {
                    // Without an earlier list the entry is removed. Because the account now counts
                    // as fetched, the column then shows the tab's empty text.
                    _itemsByAccount.Remove(accountId);
                }
                else
                {
                    // The restored list is filtered again, so mails trashed during the failed
                    // fetch stay hidden.
                    _itemsByAccount[accountId] = lastGoodItems.Where(i => !WasMovedToTrash(i.Mail)).ToList();
                }

                ApplyItemsFromCache();
            });
            // An error skips the sent-recipient sync and timing.CommitSuccess.
            return;
        }

        // The measured span runs from before the epoch call until after the archive scan, so
        // LastFetchDuration includes both.
        fetchSw.Stop();
        await InvokeOnViewModelThreadAsync(() =>
        {
            row.LastFetchDuration = fetchSw.Elapsed;
            // Archive headers are filtered again with the current filter and only Wichtig ones are
            // kept. When no scan ran this time, the headers from an earlier scan are reused.
            var keptArchive = new List<MailHeaderInfo>();
            var archiveList = _archiveHeadersByAccount.TryGetValue(accountId, out var arch)
                ? arch
                : Array.Empty<MailHeaderInfo>();
            foreach (var mail in archiveList)
            {
                if (MailClassifier.Classify(mail, _filter).Verdict == MailVerdict.Wichtig)
                {
                    keptArchive.Add(mail);
                }
            }
            // The epoch is marked finished before the final apply, so any progress batch still
            // queued after this point is rejected and cannot overwrite the final list.
            MarkInboxFetchFinished(accountId, fetchEpoch);
            ApplyInboxProgress(accountId, mails, keptArchive, row, false, timing);
            _inboxFetchInProgress.Remove(accountId);
            _inboxEverFetched.Add(accountId);
            row.LastError = "";
            // This runs on the UI thread, where the caller's successCount is incremented.
            onSuccess();
        });

        // This step runs only after a successful fetch, and at most once per UTC day per account,
        // as decided by TryFetchSentRecipientsForSyncAsync.
        var sentSw = Stopwatch.StartNew();
        var recipientsToMerge = await TryFetchSentRecipientsForSyncAsync(row);
        timing.SentRecipientsMs = sentSw.ElapsedMilliseconds;
        await InvokeOnViewModelThreadAsync(() =>
        {
            // Null means the sync was skipped or failed. In that case nothing is reclassified.
            if (recipientsToMerge is not null)
            {
                ApplyKnownContactsFromSync(accountId, recipientsToMerge);
                if (_itemsByAccount.TryGetValue(accountId, out var items))
                {
                    // Only this account's list is reclassified, with the enlarged known-contacts
                    // set, keeping each item's archive flag.
                    _itemsByAccount[accountId] = items
                        .Select(i => new ClassifiedMailItem(
                            i.Mail,
                            MailClassifier.Classify(i.Mail, _filter),
                            i.IsArchiveRange))
                        .OrderByDescending(i => i.Mail.Date)
                        .ToList();
                    ApplyItemsFromCache();
                }
            }
            // The committed count is the number of recent mails only; kept archive mails are not
            // included.
            timing.CommitSuccess(mails.Count);
        });
    }

    /// <summary>
    /// Follows the same pattern as RefreshInboxAsync for sent mails. It neither touches the archive
    /// flag nor runs a contact sync.
    /// </summary>
    private async Task RefreshSentAsync()
    {
        try
        {
            IsRefreshing = true;
            var activeAccounts = Accounts.Where(a => a.Account.Active).ToList();
            if (activeAccounts.Count == 0)
            {
                HasAccounts = false;
                return;
            }

            HasAccounts = true;
            var successCount = 0;

            foreach (var row in activeAccounts)
            {
                var hasPassword = !string.IsNullOrEmpty(_store.GetPassword(row.Account.Id));
                if (!hasPassword)
                {
                    row.StatusText = "Kennwort fehlt — bitte im Postfach-Formular eintragen.";
                    // A stale sent error is dropped. The column still shows the password hint,
                    // because RebuildColumns checks the password first.
                    _sentColumnErrors.Remove(row.Account.Id);
                    continue;
                }

                _sentFetchInProgress.Add(row.Account.Id);
            }

            StatusLine = StatusFetching;
            await InvokeOnViewModelThreadAsync(RebuildColumns);

            var sentTasks = activeAccounts
                .Select(row => FetchSingleSentAsync(row, () => successCount++))
                .ToArray();
            await Task.WhenAll(sentTasks);

            await InvokeOnViewModelThreadAsync(() =>
                StatusLine = $"Gesendet: {successCount} von {activeAccounts.Count} Postfach/Postfächern abgerufen.");
        }
        catch (Exception)
        {
            await InvokeOnViewModelThreadAsync(() => StatusLine = "Abruf der gesendeten Mails fehlgeschlagen.");
        }
        finally
        {
            IsRefreshing = false;
            _refreshGate.End();
        }
    }

    /// <summary>
    /// On success it replaces the account's sent list and clears its error. On failure it stores
    /// the message, which RebuildColumns shows instead of any earlier list. Both paths mark the
    /// account as fetched and redraw.
    /// </summary>
    private async Task FetchSingleSentAsync(MailAccountRowViewModel row, Action onSuccess)
    {
        var accountId = row.Account.Id;
        if (!_sentFetchInProgress.Contains(accountId))
        {
            return;
        }

        try
        {
            var password = _store.GetPassword(accountId);
            var mails = await _mailSource.FetchSentAsync(row.Account, password, 30, 50, CancellationToken.None);
            await InvokeOnViewModelThreadAsync(() =>
            {
                _sentByAccount[accountId] = mails.ToList();
                _sentColumnErrors.Remove(accountId);
                _sentFetchInProgress.Remove(accountId);
                _sentEverFetched.Add(accountId);
                onSuccess();
                RebuildColumns();
            });
        }
        catch (Exception ex)
        {
            await InvokeOnViewModelThreadAsync(() =>
            {
                _sentColumnErrors[accountId] = ex.Message;
                _sentFetchInProgress.Remove(accountId);
                _sentEverFetched.Add(accountId);
                RebuildColumns();
            });
        }
    }

    /// <summary>
    /// Runs at most once per UTC calendar day. For example, a sync at 23:50 UTC allows another one
    /// at 00:10 UTC the next day. The timestamp is set only after a successful save, so a failed
    /// fetch or save is retried on the next inbox fetch.
    /// </summary>
    private async Task<IReadOnlySet<string>?> TryFetchSentRecipientsForSyncAsync(MailAccountRowViewModel row)
    {
        var today = DateTime.UtcNow.Date;
        if (_lastSentSyncUtc.TryGetValue(row.Account.Id, out var lastSync) && lastSync.Date == today)
        {
            return null;
        }

        var password = _store.GetPassword(row.Account.Id);
        if (string.IsNullOrEmpty(password))
        {
            return null;
        }

        try
        {
            return await _mailSource.FetchSentRecipientsAsync(row.Account, password, 5000, CancellationToken.None);
        }
        catch
        {
            // Any error returns null, which the caller treats the same as a skipped sync.
            return null;
        }
    }

    /// <summary>
    /// Adds the recipients to the filter's contact set and saves it, recording the sync time only
    /// after the save. On a corrupt store the message goes to the status line, and other errors are
    /// swallowed. In both cases the added addresses stay in memory for classification.
    /// </summary>
    private void ApplyKnownContactsFromSync(string accountId, IReadOnlySet<string> recipients)
    {
        try
        {
            foreach (var address in recipients)
            {
                _filter.KnownContacts.Add(address);
            }
            _store.SaveKnownContacts(_filter.KnownContacts);
            _lastSentSyncUtc[accountId] = DateTime.UtcNow;
        }
        catch (MailStoreFileCorruptException ex)
        {
            StatusLine = ex.Message;
        }
        catch
        {
            // Kontaktsynchronisierung überspringen — Klassifizierung läuft ohne neue Adressen weiter.
        }
    }

    /// <summary>
    /// Runs the action inline on the UI thread. From another thread it posts to the captured
    /// context and completes the task once the action has run, passing any exception into the task.
    /// Without a context it falls back to the application's dispatcher, or else the current
    /// thread's, and runs there synchronously.
    /// </summary>
    private Task InvokeOnViewModelThreadAsync(Action action)
    {
        if (Environment.CurrentManagedThreadId == _uiThreadId)
        {
            action();
            return Task.CompletedTask;
        }

        // With asynchronous continuations, code awaiting this task does not resume inside the
        // posted callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_syncContext != null)
        {
            _syncContext.Post(_ =>
            {
                try
                {
                    action();
                    tcs.SetResult();
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }, null);
            return tcs.Task;
        }

        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher
                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Invoke blocks the calling thread until the action has finished on the dispatcher
                // thread.
                dispatcher.Invoke(action);
            }
            tcs.SetResult();
        }
        catch (Exception ex)
        {
            tcs.SetException(ex);
        }

        return tcs.Task;
    }

    /// <summary>
    /// Calls the refresh directly, skipping the page, view, task and gate guards of StartRefresh.
    /// </summary>
    internal Task RefreshForTestsAsync() => RefreshInboxAsync();

    internal Task RefreshSentForTestsAsync()
    {
        // The flag stays set afterwards, so later StartSentRefresh calls also ignore an inactive
        // page.
        IsSentRefreshForTests = true;
        return RefreshSentAsync();
    }

    /// <summary>UI-Thread-ID (fuer Tests).</summary>
    internal int UiThreadId => _uiThreadId;

    /// <summary>
    /// Compares trimmed addresses case-insensitively. It drops any block entry for the sender, then
    /// adds a trusted entry unless one exists, saves, and reclassifies the cache. If the store is
    /// corrupt, the new trusted entry is taken out again and the message is shown.
    /// </summary>
    [RelayCommand]
    private void AllowSender(MailItemViewModel? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Mail.FromAddress)) return;
        var addr = item.Mail.FromAddress.Trim();
        _filter.BlockedSenders.RemoveAll(e => string.Equals(e.Pattern, addr, StringComparison.OrdinalIgnoreCase));
        if (_filter.TrustedSenders.Any(e => string.Equals(e.Pattern, addr, StringComparison.OrdinalIgnoreCase))) return;

        var entry = new TrustedSenderEntry(addr, "Manuell freigegeben", true);
        _filter.TrustedSenders.Add(entry);
        try
        {
            _store.SaveFilter(_filter);
            ReclassifyWithoutFetch();
        }
        catch (MailStoreFileCorruptException ex)
        {
            _filter.TrustedSenders.Remove(entry);
            StatusLine = ex.Message;
        }
    }

    /// <summary>
    /// Mirror of AllowSender: it drops trusted entries for the address, adds a block entry unless
    /// one exists, saves and reclassifies. On a corrupt store it removes the new block entry again.
    /// </summary>
    [RelayCommand]
    private void BlockSender(MailItemViewModel? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Mail.FromAddress)) return;
        var addr = item.Mail.FromAddress.Trim();
        _filter.TrustedSenders.RemoveAll(e => string.Equals(e.Pattern, addr, StringComparison.OrdinalIgnoreCase));
        if (_filter.BlockedSenders.Any(e => string.Equals(e.Pattern, addr, StringComparison.OrdinalIgnoreCase))) return;

        var entry = new BlockedSenderEntry(addr, "Manuell gesperrt");
        _filter.BlockedSenders.Add(entry);
        try
        {
            _store.SaveFilter(_filter);
            ReclassifyWithoutFetch();
        }
        catch (MailStoreFileCorruptException ex)
        {
            _filter.BlockedSenders.Remove(entry);
            StatusLine = ex.Message;
        }
    }

    /// <summary>
    /// Runs the classifier over every cached mail with the current filter, keeps each item's
    /// archive flag and sorts newest first. No server is contacted.
    /// </summary>
    private void ReclassifyWithoutFetch()
    {
        foreach (var key in _itemsByAccount.Keys.ToList())
        {
            var items = _itemsByAccount[key];
            _itemsByAccount[key] = items
                .Select(i => new ClassifiedMailItem(
                    i.Mail,
                    MailClassifier.Classify(i.Mail, _filter),
                    i.IsArchiveRange))
                .OrderByDescending(i => i.Mail.Date)
                .ToList();
        }

        ApplyItemsFromCache();
    }

    /// <summary>
    /// Scans when a manual refresh asked for it, when no scan has finished yet, or when the last
    /// scan is at least six hours old. For example, a scan finished at 08:00 UTC is repeated from
    /// 14:00 UTC onward.
    /// </summary>
    private bool ShouldRunArchiveForAccount(string accountId)
    {
        if (_manualRefreshRequestsArchive
            || !_archiveCompletedForAccount.Contains(accountId)
            || !_lastArchiveCompletedUtc.TryGetValue(accountId, out var last))
        {
            return true;
        }

        return DateTime.UtcNow - last >= ArchiveRepeatInterval;
    }

    [RelayCommand]
    private async Task OpenMail(MailItemViewModel? item)
    {
        // Items whose IsInteractiveMail is false are ignored.
        if (item is null || !item.IsInteractiveMail)
        {
            return;
        }

        // The header fields come from the list item, so the reader shows them at once while the
        // body loads.
        MailReaderFromName = string.IsNullOrWhiteSpace(item.Mail.FromDisplayName)
            ? item.Mail.FromAddress
            : item.Mail.FromDisplayName;
        MailReaderFromAddress = item.Mail.FromAddress;
        MailReaderSubject = item.Mail.Subject;
        MailReaderDate = MailInboxLogic.FormatMailDateForList(item.Mail.Date, DateTimeOffset.Now);
        MailReaderAttachmentLine = item.Mail.AttachmentCount > 0
            ? $"{item.Mail.AttachmentCount} Anhänge (in AgentBoard nicht geöffnet)"
            : "";
        // The previous body and error are cleared before loading, so a different mail's text does
        // not show meanwhile.
        MailReaderBody = "";
        MailReaderError = "";
        IsMailReaderLoading = true;
        IsMailReaderOpen = true;

        var password = _store.GetPassword(item.Mail.AccountId);
        if (string.IsNullOrEmpty(password))
        {
            IsMailReaderLoading = false;
            MailReaderError = MailReaderLoadError;
            return;
        }

        var account = Accounts.FirstOrDefault(a => a.Account.Id == item.Mail.AccountId)?.Account;
        if (account is null)
        {
            IsMailReaderLoading = false;
            MailReaderError = MailReaderLoadError;
            return;
        }

        // A uid of 0 cannot be fetched, so the reader shows the generic error.
        if (item.Mail.ImapUid == 0)
        {
            IsMailReaderLoading = false;
            MailReaderError = MailReaderLoadError;
            return;
        }

        try
        {
            // Unlike TrashKey, this key passes 0 instead of the mail's uid validity.
            var key = new MailMessageKey(item.Mail.ImapFolder, item.Mail.ImapUid, 0);
            var text = await _mailSource.FetchMessageTextAsync(account, password, key);
            await InvokeOnViewModelThreadAsync(() =>
            {
                MailReaderBody = text;
                IsMailReaderLoading = false;
            });
        }
        catch
        {
            await InvokeOnViewModelThreadAsync(() =>
            {
                MailReaderError = MailReaderLoadError;
                IsMailReaderLoading = false;
            });
        }
    }

    /// <summary>
    /// Resets the reader state and body. Sender, subject and date stay set until the next mail is
    /// opened.
    /// </summary>
    [RelayCommand]
    private void CloseMailReader()
    {
        IsMailReaderOpen = false;
        IsMailReaderLoading = false;
        MailReaderBody = "";
        MailReaderError = "";
        MailReaderAttachmentLine = "";
    }

    partial void OnSelectedTabChanged(MailListTab value)
    {
        RebuildColumns();
        OnPropertyChanged(nameof(IsWichtigTab));
        OnPropertyChanged(nameof(IsUnsicherTab));
        OnPropertyChanged(nameof(IsAussortiertTab));
    }

    /// <summary>
    /// The trash command depends on IsInboxView, so its can-execute state is re-evaluated here.
    /// </summary>
    partial void OnMailboxViewChanged(MailMailboxView value)
    {
        OnPropertyChanged(nameof(IsInboxView));
        OnPropertyChanged(nameof(IsSentView));
        RebuildColumns();
        MoveToTrashCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Captions include the counts, so each count change re-raises all three caption properties.
    /// </summary>
    partial void OnWichtigCountChanged(int value) => UpdateTabCaptions();
    partial void OnUnsicherCountChanged(int value) => UpdateTabCaptions();
    partial void OnAussortiertCountChanged(int value) => UpdateTabCaptions();
    partial void OnEditingAccountIdChanged(string? value) => OnPropertyChanged(nameof(IsEditingAccount));
    partial void OnMailReaderErrorChanged(string value) => OnPropertyChanged(nameof(MailReaderShowsError));

    /// <summary>
    /// Fills server, port and trusted ids from the preset for the chosen kind. For other kinds, a
    /// fresh settings object with port 993 provides them. The display name is filled only when it
    /// is empty.
    /// </summary>
    [RelayCommand]
    private void ApplyEditorKind()
    {
        var preset = EditorKind switch
        {
            MailAccountKind.Gmail => MailAccountSettings.CreateGmailPreset(),
            MailAccountKind.Gmx => MailAccountSettings.CreateGmxPreset(),
            _ => new MailAccountSettings { Kind = MailAccountKind.Andere, Port = 993 },
        };
        EditorServer = preset.Server;
        EditorPort = preset.Port;
        EditorTrustedAuth = string.Join(", ", preset.TrustedAuthServIds);
        if (string.IsNullOrWhiteSpace(EditorDisplayName))
        {
            EditorDisplayName = preset.DisplayName;
        }
    }

    /// <summary>
    /// Validates in order: user, server, port range 1–65535, and a password only for a new account.
    /// It then inserts or replaces the account by id, stores a password only if one was typed,
    /// reloads and clears the editor. Finally it collapses the setup when an active account exists
    /// and refreshes when the inbox page is active.
    /// </summary>
    [RelayCommand]
    private void SaveAccount()
    {
        if (string.IsNullOrWhiteSpace(EditorUserName))
        {
            EditorFormStatusLine = "Bitte Benutzer (E-Mail-Adresse) eingeben.";
            return;
        }
        if (string.IsNullOrWhiteSpace(EditorServer))
        {
            EditorFormStatusLine = "Bitte IMAP-Server eingeben.";
            return;
        }
        if (EditorPort is < 1 or > 65535)
        {
            EditorFormStatusLine = "Port muss zwischen 1 und 65535 liegen.";
            return;
        }
        if (string.IsNullOrWhiteSpace(EditingAccountId) && string.IsNullOrEmpty(_editorPassword))
        {
            EditorFormStatusLine = "Bitte Kennwort eingeben.";
            return;
        }

        // Splits on commas and drops empty and whitespace-only parts. For example, " a.example,
        // ,b.example" becomes ["a.example", "b.example"].
        var trusted = EditorTrustedAuth.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var account = new MailAccountSettings
        {
            Id = EditingAccountId ?? Guid.NewGuid().ToString("N"),
            DisplayName = EditorDisplayName.Trim(),
            Kind = EditorKind,
            Server = EditorServer.Trim(),
            Port = EditorPort,
            UserName = EditorUserName.Trim(),
            TrustedAuthServIds = trusted,
            Active = EditorActive,
        };

        try
        {
            var accounts = _store.LoadAccounts();
            var idx = accounts.FindIndex(a => a.Id == account.Id);
            // Matched by id, so editing replaces the stored entry in place and a new account is
            // appended.
            if (idx >= 0) accounts[idx] = account; else accounts.Add(account);
            _store.SaveAccounts(accounts);
            if (!string.IsNullOrEmpty(_editorPassword))
            {
                _store.SetPassword(account.Id, _editorPassword);
            }
            ReloadFromStore();
            ClearEditor();
            EditorFormStatusLine = "Postfach gespeichert.";
            if (Accounts.Any(a => a.Account.Active))
            {
                IsSetupExpanded = false;
            }
            if (_pageActive && IsInboxView)
            {
                StartRefresh();
            }
        }
        catch (MailStoreFileCorruptException ex)
        {
            EditorFormStatusLine = ex.Message;
            StatusLine = ex.Message;
        }
    }

    [RelayCommand]
    private void RemoveAccount(MailAccountRowViewModel? row)
    {
        if (row is null) return;
        try
        {
            // The password is cleared by passing null, and the cached inbox and sent data for the
            // account are dropped.
            var accounts = _store.LoadAccounts().Where(a => a.Id != row.Account.Id).ToList();
            _store.SaveAccounts(accounts);
            _store.SetPassword(row.Account.Id, null);
            _itemsByAccount.Remove(row.Account.Id);
            _sentByAccount.Remove(row.Account.Id);
            _sentColumnErrors.Remove(row.Account.Id);
            ReloadFromStore();
            // Reloading alone leaves _allItems unchanged. Rebuilding it from the cache removes the
            // account's mails from the counts.
            ApplyItemsFromCache();
            if (!Accounts.Any())
            {
                IsSetupExpanded = true;
            }
        }
        catch (MailStoreFileCorruptException ex)
        {
            StatusLine = ex.Message;
        }
    }

    /// <summary>
    /// Builds an account from the current editor values without saving and tries a connection.
    /// Success or the exception message is shown in the form status.
    /// </summary>
    [RelayCommand]
    private async Task TestConnection()
    {
        if (string.IsNullOrWhiteSpace(EditorUserName) || string.IsNullOrWhiteSpace(EditorServer))
        {
            EditorFormStatusLine = "Bitte Benutzer und Server eingeben.";
            return;
        }

        if (EditorPort is < 1 or > 65535)
        {
            EditorFormStatusLine = "Port muss zwischen 1 und 65535 liegen.";
            return;
        }

        var password = ResolveConnectionPassword();
        if (password is null)
        {
            EditorFormStatusLine = "Bitte Kennwort eingeben.";
            return;
        }

        var trusted = EditorTrustedAuth.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var account = new MailAccountSettings
        {
            Id = EditingAccountId ?? "test",
            DisplayName = EditorDisplayName,
            Kind = EditorKind,
            Server = EditorServer.Trim(),
            Port = EditorPort,
            UserName = EditorUserName.Trim(),
            TrustedAuthServIds = trusted,
            Active = true,
        };

        try
        {
            await _mailSource.TestConnectionAsync(account, password);
            EditorFormStatusLine = "Verbindung erfolgreich.";
        }
        catch (Exception ex)
        {
            EditorFormStatusLine = ex.Message;
        }
    }

    /// <summary>
    /// A typed password wins. Otherwise an edited account uses its stored password, and a new
    /// account without a typed one gets null.
    /// </summary>
    private string? ResolveConnectionPassword()
    {
        if (!string.IsNullOrEmpty(_editorPassword))
        {
            return _editorPassword;
        }

        if (!string.IsNullOrWhiteSpace(EditingAccountId))
        {
            return _store.GetPassword(EditingAccountId);
        }

        return null;
    }

    /// <summary>
    /// Copies the account into the editor, clears the typed password and raises
    /// EditorPasswordCleared so the view empties its password box, then expands the setup.
    /// </summary>
    [RelayCommand]
    private void EditAccount(MailAccountRowViewModel? row)
    {
        if (row is null) return;
        EditingAccountId = row.Account.Id;
        EditorKind = row.Account.Kind;
        EditorDisplayName = row.Account.DisplayName;
        EditorUserName = row.Account.UserName;
        EditorServer = row.Account.Server;
        EditorPort = row.Account.Port;
        EditorTrustedAuth = string.Join(", ", row.Account.TrustedAuthServIds);
        EditorActive = row.Account.Active;
        _editorPassword = "";
        EditorFormStatusLine = "";
        EditorPasswordCleared?.Invoke(this, EventArgs.Empty);
        IsSetupExpanded = true;
    }

    /// <summary>
    /// Restores the same defaults as the field initializers and also clears the view's password box
    /// through the event.
    /// </summary>
    private void ClearEditor()
    {
        EditingAccountId = null;
        EditorKind = MailAccountKind.Gmail;
        EditorDisplayName = "";
        EditorUserName = "";
        EditorServer = "imap.gmail.com";
        EditorPort = 993;
        EditorTrustedAuth = "mx.google.com";
        EditorActive = true;
        _editorPassword = "";
        EditorPasswordCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only stops the timer. A running refresh is not cancelled.
    /// </summary>
    public void Dispose() => _timer.Stop();

    private static MailMessageKey TrashKey(MailHeaderInfo mail) =>
        new MailMessageKey(mail.ImapFolder, mail.ImapUid, mail.UidValidity);

    /// <summary>
    /// Uses the same identity as SameTrashIdentity: account, folder/uid/uid-validity key and
    /// message id.
    /// </summary>
    private bool WasMovedToTrash(MailHeaderInfo mail) =>
        _movedToTrash.Contains((mail.AccountId, TrashKey(mail), mail.MessageId));

    /// <summary>
    /// The item must still be in _allItems. A mail removed by a move or by a fetch can therefore
    /// not be trashed again from a stale row.
    /// </summary>
    private bool CanMoveToTrash(MailItemViewModel? item) =>
        !_isMovingToTrash
        && _trashSource != null
        && IsInboxView
        && item is not null
        && item.IsInteractiveMail
        && !WasMovedToTrash(item.Mail)
        && _allItems.Any(i => SameTrashIdentity(i.Mail, item.Mail));

    private static bool SameTrashIdentity(MailHeaderInfo left, MailHeaderInfo right) =>
        left.AccountId == right.AccountId
        && TrashKey(left) == TrashKey(right)
        && left.MessageId == right.MessageId;

    /// <summary>
    /// Returns true only when the user answers Yes, with No as the preselected button.
    /// </summary>
    private static bool ConfirmTrash(string text) =>
        System.Windows.MessageBox.Show(
            text,
            "In den Papierkorb",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

    /// <summary>
    /// Confirms with the user, checks account and password, moves the mail on the server, then
    /// removes it from every cache and records it in _movedToTrash. The busy flag is set before the
    /// dialog and reset in finally.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveToTrash))]
    private async Task MoveToTrash(MailItemViewModel? item, CancellationToken cancellationToken)
    {
        if (!CanMoveToTrash(item))
        {
            return;
        }

        _isMovingToTrash = true;
        // Notifying here disables the command for every item while the dialog and the server call
        // are pending.
        MoveToTrashCommand.NotifyCanExecuteChanged();
        try
        {
            if (!_confirmTrash("Diese Mail in den Papierkorb des Postfachs verschieben? Sie bleibt dort wiederherstellbar."))
            {
                return;
            }

            var mail = item!.Mail;
            var account = Accounts.FirstOrDefault(a => a.Account.Id == mail.AccountId)?.Account;
            var password = _store.GetPassword(mail.AccountId);
            if (account is null || string.IsNullOrEmpty(password))
            {
                StatusLine = "Postfach oder Kennwort fehlt. Es wurde nichts verschoben.";
                return;
            }

            StatusLine = "Mail wird in den Papierkorb verschoben …";
            // The command's cancellation token is passed to the server call. Cancelling it ends up
            // in the generic catch below.
            await _trashSource!.MoveToTrashAsync(account, password, TrashKey(mail), mail.MessageId, cancellationToken);
            await InvokeOnViewModelThreadAsync(() =>
            {
                // The identity is recorded so later fetches and rollbacks drop this mail. It is
                // then removed from the flat list, the account list and the archive headers.
                _movedToTrash.Add((mail.AccountId, TrashKey(mail), mail.MessageId));
                _allItems.RemoveAll(i => SameTrashIdentity(i.Mail, mail));
                if (_itemsByAccount.TryGetValue(mail.AccountId, out var items))
                {
                    items.RemoveAll(i => SameTrashIdentity(i.Mail, mail));
                }

                if (_archiveHeadersByAccount.TryGetValue(mail.AccountId, out var archive))
                {
                    // Filtering the archive headers keeps the next merge from bringing the mail
                    // back as an archive item.
                    _archiveHeadersByAccount[mail.AccountId] = archive.Where(h => !SameTrashIdentity(h, mail)).ToList();
                }

                // Rebuilds from _allItems, which was already updated above, instead of merging the
                // cache again.
                RebuildColumns();
                StatusLine = "Mail in den Papierkorb verschoben. Sie bleibt dort wiederherstellbar.";
            });
        }
        catch (MailTrashException ex)
        {
            await InvokeOnViewModelThreadAsync(() => StatusLine = ex.Message);
        }
        catch
        {
            // Any other failure leaves it open whether the mail was moved, so the message asks for
            // a new fetch.
            await InvokeOnViewModelThreadAsync(() =>
                StatusLine = "Die Verschiebung konnte nicht bestätigt werden. Bitte das Postfach neu abrufen.");
        }
        finally
        {
            // The flag is reset on the UI thread on every exit, including a declined confirmation.
            await InvokeOnViewModelThreadAsync(() =>
            {
                _isMovingToTrash = false;
                MoveToTrashCommand.NotifyCanExecuteChanged();
            });
        }
    }
}
