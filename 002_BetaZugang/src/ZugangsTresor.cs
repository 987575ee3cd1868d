using System.Runtime.InteropServices;
using System.Text;

namespace BetaZugang;

/// <summary>
/// Liest und speichert Zugangsdaten im Windows-Credential-Manager
/// (Anmeldeinformationsverwaltung) direkt ueber die native advapi32-Credential-API.
/// Credential-Typ ausschliesslich <c>Generic</c>, Persistenz ausschliesslich
/// <c>LocalMachine</c>; fester Zielname je Verwendungszweck.
///
/// Die beiden Geheimnisse bleiben strikt getrennt:
/// <c>GarveVik/Beta-Ordner</c> (Ordner-Zugangsdaten) und
/// <c>GarveVik/Beta-Zugangscode</c> (gemeinsamer Zugangscode).
/// </summary>
public static class ZugangsTresor
{
    /// <summary>Zielname der Ordner-Zugangsdaten.</summary>
    public const string ZielBetaOrdner = "GarveVik/Beta-Ordner";

    /// <summary>Zielname des gemeinsamen Beta-Zugangscodes.</summary>
    public const string ZielBetaZugangscode = "GarveVik/Beta-Zugangscode";

    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;

    /// <summary>
    /// Liest den gespeicherten Eintrag. Liefert <c>(null, null)</c>, wenn kein Eintrag
    /// vorhanden ist; ein leerer Benutzername bzw. ein leerer Wert wird als <c>null</c>
    /// geliefert. <c>CREDENTIAL_ATTRIBUTE</c> wird nicht ausgelesen.
    /// </summary>
    public static (string? Benutzername, string? Passwort) Lesen(string ziel)
    {
        // CredReadW returns false when no entry exists (and on other errors), and every such case
        // is reported as "no entry".
        if (!CredReadW(ziel, CredTypeGeneric, 0, out var credPtr))
        {
            return (null, null);
        }
        try
        {
            // The native memory stays owned by the system until CredFree in finally, so the struct
            // and the blob must be copied out before then.
            var cred = Marshal.PtrToStructure<NativeCredential>(credPtr);
            var benutzername = string.IsNullOrEmpty(cred.UserName) ? null : cred.UserName;
            // An entry stored with an empty value has a zero-size blob and is returned as a null
            // password.
            if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero)
            {
                return (benutzername, null);
            }
            // CredentialBlobSize counts bytes, not characters. A 20-character UTF-16 value takes
            // 40 bytes.
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            // UTF-16 ohne BOM
            var passwort = Encoding.Unicode.GetString(bytes);
            return (benutzername, passwort);
        }
        finally
        {
            CredFree(credPtr);
        }
    }

    /// <summary>
    /// Schreibt ein Generic/LocalMachine-Credential ueber CredWriteW.
    /// Ueberschreibt ein bestehendes Credential mit demselben Zielnamen.
    /// </summary>
    public static void Speichern(string ziel, string benutzername, string wert)
    {
        // Lesen decodes with Encoding.Unicode as well, so both sides must use the same encoding
        // for values to round-trip.
        var passwortBytes = Encoding.Unicode.GetBytes(wert);
        var cred = new NativeCredential
        {
            Flags = 0,
            Type = CredTypeGeneric,
            TargetName = ziel,
            Comment = "",
            CredentialBlobSize = (uint)passwortBytes.Length,
            Persist = CredPersistLocalMachine,
            AttributeCount = 0,
            Attributes = IntPtr.Zero,
            TargetAlias = "",
            UserName = benutzername,
        };
        // The blob is unmanaged memory. The finally block frees it whether or not CredWriteW
        // succeeds.
        cred.CredentialBlob = Marshal.AllocCoTaskMem(passwortBytes.Length);
        Marshal.Copy(passwortBytes, 0, cred.CredentialBlob, passwortBytes.Length);
        try
        {
            if (!CredWriteW(ref cred, 0))
            {
                throw new InvalidOperationException("Wert konnte nicht gespeichert werden.");
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(cred.CredentialBlob);
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr cred);

    // Feldreihenfolge wie CREDENTIALW (advapi32); FILETIME hier direkt als Int64.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
        public string? Comment;
        /// <summary>
        /// This 8-byte field keeps the offsets of all following fields in line with the native
        /// layout. Removing it shifts every field after it.
        /// </summary>
        public long LastWritten; // FILETIME (8 Byte), nur fuer das Layout
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
