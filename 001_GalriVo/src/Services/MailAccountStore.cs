/*
 * Keeps mail accounts, filter settings, known contacts and per-account passwords as files in one
 * root folder, with contacts and passwords encrypted by Windows DPAPI for the current user. Every
 * read records per file whether it loaded or failed. Every save first passes EnsureWritable, which
 * refuses to overwrite a file whose last read failed, so damaged data is never replaced by empty
 * defaults. Saves made before any load check the file on the spot. All writes go to a temporary
 * file that is then moved over the target, and read failures collect in LastLoadMessage.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// Speichert Mail-Konten und -Filter lokal unter
/// %LocalAppData%\GalriVo\mail (kein Roaming), Kennwörter per DPAPI.
/// </summary>
public sealed class MailAccountStore
{
    /// <summary>
    /// Fixed at construction; every file path below is derived from it on each access.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// File kinds whose last read threw. EnsureWritable refuses saves for them, so the flag is
    /// cleared only when a later load of that file succeeds.
    /// </summary>
    private readonly HashSet<StoreFileKind> _corrupt = new();
    /// <summary>
    /// File kinds known to be readable or freshly written, which lets EnsureWritable skip
    /// re-reading them. A kind in neither set has not been checked yet.
    /// </summary>
    private readonly HashSet<StoreFileKind> _loadedOk = new();

    /// <summary>Optional überschreibbarer Wurzelordner.</summary>
    public MailAccountStore(string? rootDirectory = null)
    {
        // Null selects DefaultRoot.
        _root = rootDirectory ?? DefaultRoot;
    }

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalriVo", "mail");

    public string AccountsPath => Path.Combine(_root, "accounts.json");
    public string FilterPath => Path.Combine(_root, "filter.json");
    public string PasswordsPath => Path.Combine(_root, "passwords.dpapi");

    public string ContactsPath => Path.Combine(_root, "known-contacts.dpapi");

    /// <summary>
    /// German failure texts, one line per failed file. Only Load resets it, so calling the single
    /// loaders directly, or a save that checks a file for the first time, appends to whatever is
    /// already there.
    /// </summary>
    public string? LastLoadMessage { get; private set; }

    /// <summary>
    /// Lädt den Stand, der VM und Hintergrunddienst sehen. Ungültiges JSON wird
    /// nicht als „leer“ angenommen; der letzte Load-Status bleibt schreibgeschützt.
    /// </summary>
    public MailStoreSnapshot Load()
    {
        // Cleared first so the snapshot reports only this call's failures, in the order accounts,
        // filter, contacts.
        LastLoadMessage = null;
        var accounts = LoadAccounts();
        var filter = LoadFilter();
        var contacts = LoadKnownContacts();
        return new MailStoreSnapshot(accounts, filter, contacts, LastLoadMessage);
    }

    public List<MailAccountSettings> LoadAccounts()
    {
        return LoadAccountsInternal(recordSuccess: true);
    }

    public MailFilterSettings LoadFilter()
    {
        return LoadFilterInternal(recordSuccess: true);
    }

    public HashSet<string> LoadKnownContacts()
    {
        return LoadKnownContactsInternal(recordSuccess: true);
    }

    public void SaveAccounts(IReadOnlyList<MailAccountSettings> accounts)
    {
        // Throws MailStoreFileCorruptException before anything is written if the file is known to
        // be damaged or is found unreadable now.
        EnsureWritable(StoreFileKind.Accounts, AccountsPath, "Postfach-Einstellungen");
        WriteTextAtomic(AccountsPath, JsonSerializer.Serialize(accounts, JsonOptions));
        // The file now holds what was just written, so it counts as readable from here on.
        _loadedOk.Add(StoreFileKind.Accounts);
        _corrupt.Remove(StoreFileKind.Accounts);
    }

    public void SaveFilter(MailFilterSettings filter)
    {
        EnsureWritable(StoreFileKind.Filter, FilterPath, "Freigabe- und Sperrlisten");
        WriteTextAtomic(FilterPath, JsonSerializer.Serialize(filter, JsonOptions));
        _loadedOk.Add(StoreFileKind.Filter);
        _corrupt.Remove(StoreFileKind.Filter);
    }

    public void SaveKnownContacts(IEnumerable<string> contacts)
    {
        EnsureWritable(StoreFileKind.Contacts, ContactsPath, "Bekannte Kontakte");
        var normalized = contacts
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        // No extra entropy and CurrentUser scope, so only the same Windows user can decrypt. The
        // raw encrypted bytes are written, not Base64.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        WriteBytesAtomic(ContactsPath, data);
        _loadedOk.Add(StoreFileKind.Contacts);
        _corrupt.Remove(StoreFileKind.Contacts);
    }

    /// <summary>
    /// Never throws: a blank id, a missing file, an unreadable document, an unknown id, bad Base64
    /// or a failed decryption all give null.
    /// </summary>
    public string? GetPassword(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || !File.Exists(PasswordsPath))
        {
            return null;
        }

        try
        {
            var doc = ReadPasswordDocument();
            if (doc is null)
            {
                // unlesbar / manipuliert: lieber kein Kennwort als falsches Konto
                return null;
            }
            if (!doc.Passwords.TryGetValue(accountId, out var b64) || string.IsNullOrWhiteSpace(b64))
            {
                return null;
            }
            // Each password is its own DPAPI blob stored as Base64 inside a plain JSON document.
            // The file as a whole is not encrypted.
            var protectedBytes = Convert.FromBase64String(b64);
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    public void SetPassword(string accountId, string? password)
    {
        EnsureWritable(StoreFileKind.Passwords, PasswordsPath, "Gespeicherte Kennwörter");
        // ReadPasswordDocument returns null only when the file exists but cannot be read or
        // parsed. EnsureWritable checks the file only before the first save, so a file that has
        // become unreadable since is refused here rather than replaced by an empty document.
        var doc = ReadPasswordDocument()
            ?? throw new MailStoreFileCorruptException(CorruptSaveMessage("Gespeicherte Kennwörter", PasswordsPath));
        // Null or empty removes the entry. Removing an id that is not present changes nothing, but
        // the file is still rewritten.
        if (string.IsNullOrEmpty(password))
        {
            doc.Passwords.Remove(accountId);
        }
        else
        {
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            // Replaces any earlier password for the same id.
            doc.Passwords[accountId] = Convert.ToBase64String(protectedBytes);
        }

        WriteTextAtomic(PasswordsPath, JsonSerializer.Serialize(doc, JsonOptions));
        _loadedOk.Add(StoreFileKind.Passwords);
        _corrupt.Remove(StoreFileKind.Passwords);
    }

    /// <summary>
    /// Shared pattern of the three loaders: a missing file is a successful empty load, while any
    /// exception marks the file corrupt, appends a message and returns empty defaults. A file
    /// containing the JSON literal null counts as success.
    /// </summary>
    private List<MailAccountSettings> LoadAccountsInternal(bool recordSuccess)
    {
        if (!File.Exists(AccountsPath))
        {
            if (recordSuccess)
            {
                _corrupt.Remove(StoreFileKind.Accounts);
                _loadedOk.Add(StoreFileKind.Accounts);
            }

            return new List<MailAccountSettings>();
        }

        try
        {
            var json = File.ReadAllText(AccountsPath);
            var list = JsonSerializer.Deserialize<List<MailAccountSettings>>(json, JsonOptions);
            if (recordSuccess)
            {
                _corrupt.Remove(StoreFileKind.Accounts);
                _loadedOk.Add(StoreFileKind.Accounts);
            }

            return list ?? new List<MailAccountSettings>();
        }
        catch (Exception ex)
        {
            if (recordSuccess)
            {
                _corrupt.Add(StoreFileKind.Accounts);
                _loadedOk.Remove(StoreFileKind.Accounts);
                LastLoadMessage = CombineLoadMessage(LoadFailureMessage("Postfach-Einstellungen", AccountsPath, ex));
            }

            // Callers get the same empty list as for a missing file. Only LastLoadMessage and the
            // corrupt flag tell the two apart.
            return new List<MailAccountSettings>();
        }
    }

    private MailFilterSettings LoadFilterInternal(bool recordSuccess)
    {
        if (!File.Exists(FilterPath))
        {
            if (recordSuccess)
            {
                _corrupt.Remove(StoreFileKind.Filter);
                _loadedOk.Add(StoreFileKind.Filter);
            }

            return new MailFilterSettings();
        }

        try
        {
            var json = File.ReadAllText(FilterPath);
            var filter = JsonSerializer.Deserialize<MailFilterSettings>(json, JsonOptions) ?? new MailFilterSettings();
            if (recordSuccess)
            {
                _corrupt.Remove(StoreFileKind.Filter);
                _loadedOk.Add(StoreFileKind.Filter);
            }

            return filter;
        }
        catch (Exception ex)
        {
            if (recordSuccess)
            {
                _corrupt.Add(StoreFileKind.Filter);
                _loadedOk.Remove(StoreFileKind.Filter);
                LastLoadMessage = CombineLoadMessage(LoadFailureMessage("Freigabe- und Sperrlisten", FilterPath, ex));
            }

            return new MailFilterSettings();
        }
    }

    private HashSet<string> LoadKnownContactsInternal(bool recordSuccess)
    {
        if (!File.Exists(ContactsPath))
        {
            if (recordSuccess)
            {
                _corrupt.Remove(StoreFileKind.Contacts);
                _loadedOk.Add(StoreFileKind.Contacts);
            }

            // Case-insensitive, matching the normalization applied when saving.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            // Possible failures are an IOException when reading, a CryptographicException when the
            // data was encrypted by another user or is damaged, and a JsonException for a bad
            // payload.
            var protectedBytes = File.ReadAllBytes(ContactsPath);
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            var list = JsonSerializer.Deserialize<List<string>>(json, JsonOptions) ?? new List<string>();
            if (recordSuccess)
            {
                _corrupt.Remove(StoreFileKind.Contacts);
                _loadedOk.Add(StoreFileKind.Contacts);
            }

            // Trims and drops blanks again on reading, and entries differing only in case collapse
            // into one.
            return new HashSet<string>(list.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            if (recordSuccess)
            {
                _corrupt.Add(StoreFileKind.Contacts);
                _loadedOk.Remove(StoreFileKind.Contacts);
                LastLoadMessage = CombineLoadMessage(LoadFailureMessage("Bekannte Kontakte", ContactsPath, ex));
            }

            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Three outcomes: a missing file gives a new empty document so the first SetPassword starts
    /// fresh, an unreadable file gives null, and the JSON literal null gives an empty document.
    /// </summary>
    private PasswordDocument? ReadPasswordDocument()
    {
        if (!File.Exists(PasswordsPath))
        {
            return new PasswordDocument();
        }
        try
        {
            var json = File.ReadAllText(PasswordsPath);
            return JsonSerializer.Deserialize<PasswordDocument>(json, JsonOptions) ?? new PasswordDocument();
        }
        catch
        {
            return null;
        }
    }

    private void EnsureWritable(StoreFileKind kind, string path, string label)
    {
        // Known damage is checked before the fast path, so a failed earlier read always blocks the
        // save.
        if (_corrupt.Contains(kind))
        {
            throw new MailStoreFileCorruptException(CorruptSaveMessage(label, path));
        }

        if (_loadedOk.Contains(kind))
        {
            return;
        }

        // Aufruf ohne vorherigen Load: Stand der Datei jetzt prüfen
        switch (kind)
        {
            // The loaders record damage in _corrupt instead of throwing, so the check after the
            // switch is what turns it into an exception for these three kinds.
            case StoreFileKind.Accounts:
                LoadAccountsInternal(recordSuccess: true);
                break;
            case StoreFileKind.Filter:
                LoadFilterInternal(recordSuccess: true);
                break;
            case StoreFileKind.Contacts:
                LoadKnownContactsInternal(recordSuccess: true);
                break;
            // Passwords have no loader, so the file is parsed here. Only whether parsing throws
            // matters, and the failure is thrown directly with the original exception attached.
            case StoreFileKind.Passwords:
                if (File.Exists(PasswordsPath))
                {
                    try
                    {
                        var json = File.ReadAllText(PasswordsPath);
                        JsonSerializer.Deserialize<PasswordDocument>(json, JsonOptions);
                        _corrupt.Remove(kind);
                        _loadedOk.Add(kind);
                    }
                    catch (Exception ex)
                    {
                        _corrupt.Add(kind);
                        _loadedOk.Remove(kind);
                        throw new MailStoreFileCorruptException(CorruptSaveMessage(label, path), ex);
                    }
                }
                else
                {
                    _corrupt.Remove(kind);
                    _loadedOk.Add(kind);
                }
                break;
        }

        // Catches corruption recorded by the loaders in the switch above.
        if (_corrupt.Contains(kind))
        {
            throw new MailStoreFileCorruptException(CorruptSaveMessage(label, path));
        }
    }

    private static string CorruptSaveMessage(string label, string path)
    {
        return $"{label} sind beschädigt und wurden nicht überschrieben. Datei prüfen oder umbenennen: {path}";
    }

    private static string LoadFailureMessage(string label, string path, Exception ex)
    {
        return $"{label} konnten nicht gelesen werden ({DescribeReadError(ex)}); es wurde nichts überschrieben: {path}";
    }

    /// <summary>
    /// Maps the exception type to a short German reason. A DirectoryNotFoundException, being an
    /// IOException, gives "Dateizugriff fehlgeschlagen", while an UnauthorizedAccessException falls
    /// to "Lesefehler".
    /// </summary>
    private static string DescribeReadError(Exception ex) => ex switch
    {
        JsonException => "ungültiges JSON",
        CryptographicException => "Entschlüsselung fehlgeschlagen",
        IOException => "Dateizugriff fehlgeschlagen",
        _ => "Lesefehler"
    };

    private void WriteTextAtomic(string path, string content)
    {
        // WriteBytesAtomic also creates the file's own folder, which here is _root.
        Directory.CreateDirectory(_root);
        WriteBytesAtomic(path, Encoding.UTF8.GetBytes(content));
    }

    private static void WriteBytesAtomic(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(path) ?? ".";
        Directory.CreateDirectory(dir);
        // The temporary file sits in the target's folder under a random name. If writing it fails,
        // the existing target is left untouched.
        var temp = Path.Combine(dir, Path.GetRandomFileName() + ".tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Overwrite is required because the target usually exists after the first save.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and nothing is deleted. After a
            // failure the leftover is removed, and errors from that cleanup are swallowed so the
            // original exception propagates.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Appends rather than replaces: if accounts and filter both fail in one Load, the message has
    /// two lines in that order.
    /// </summary>
    private string? CombineLoadMessage(string message)
    {
        if (!string.IsNullOrWhiteSpace(LastLoadMessage))
        {
            return LastLoadMessage + Environment.NewLine + message;
        }

        return message;
    }

    /// <summary>
    /// Indented camelCase JSON that leaves out null properties when writing; shared by every read
    /// and write in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class PasswordDocument
    {
        /// <summary>
        /// Account ids are matched case-sensitively, unlike known contacts.
        /// </summary>
        public Dictionary<string, string> Passwords { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One value per stored file, used as the key in _corrupt and _loadedOk.
    /// </summary>
    private enum StoreFileKind
    {
        Accounts,
        Filter,
        Passwords,
        Contacts
    }
}

/// <summary>
/// Result of Load. LoadMessage is null when all three files were read without error, and passwords
/// are not included but are fetched per account through GetPassword.
/// </summary>
public sealed record MailStoreSnapshot(
    List<MailAccountSettings> Accounts,
    MailFilterSettings Filter,
    HashSet<string> KnownContacts,
    string? LoadMessage);
