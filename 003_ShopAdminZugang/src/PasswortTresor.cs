/*
 * Stores and reads one password as a generic Windows credential through the advapi32 `Cred*`
 * functions, under a fixed target name and user name. `Speichern` encodes the text as UTF-16,
 * copies it into a temporary unmanaged buffer and writes it. `Lesen` reads the credential, copies
 * its blob back and decodes it, then frees the native memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ShopAdminZugang;

/// <summary>
/// Hält das Admin-Passwort verschlüsselt im Windows-Anmeldeinformationstresor
/// („Windows Credential Manager"): an den Windows-Benutzer gebunden, durch das
/// Betriebssystem geschützt — kein eigener Schlüssel, keine Klartext-Ablage,
/// keine Datei, die irgendwohin kopiert werden könnte.
/// </summary>
public static class PasswortTresor
{
    /// <summary>
    /// `Lesen` and `Speichern` must use the same target and type, or they won't find each other's
    /// entry.
    /// </summary>
    const string Ziel = "GarveVik/Shop-Admin";
    const string Benutzername = "admin";
    const uint CredTypeGeneric = 1;
    /// <summary>
    /// This is the Win32 persist value that keeps the credential for this user across logon
    /// sessions on this machine.
    /// </summary>
    const uint CredPersistLocalMachine = 2;

    /// <returns>Das gespeicherte Passwort, oder <c>null</c> wenn keines vorhanden ist oder es auf diesem PC nicht lesbar ist.</returns>
    public static string? Lesen()
    {
        // A false result (no entry or a read error) yields null; `ptr` is valid only on success,
        // so `CredFree` runs only in that case.
        if (!CredReadW(Ziel, CredTypeGeneric, 0, out var ptr))
            return null;

        try
        {
            var cred = Marshal.PtrToStructure<NativeCredential>(ptr);
            // An empty blob is treated like a missing entry, which matches the IsNullOrEmpty
            // checks in the window.
            if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero)
                return null;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            // The blob holds UTF-16 bytes, so a 12-character password occupies 24 bytes.
            return Encoding.Unicode.GetString(bytes);
        }
        finally
        {
            CredFree(ptr);
        }
    }

    public static void Speichern(string passwort)
    {
        var bytes = Encoding.Unicode.GetBytes(passwort);
        var cred = new NativeCredential
        {
            AttributeCount = 0,
            Attributes = IntPtr.Zero,
            Comment = "",
            TargetAlias = "",
            Type = CredTypeGeneric,
            Persist = CredPersistLocalMachine,
            CredentialBlobSize = (uint)bytes.Length,
            CredentialBlob = Marshal.AllocCoTaskMem(bytes.Length),
            TargetName = Ziel,
            UserName = Benutzername,
        };

        Marshal.Copy(bytes, 0, cred.CredentialBlob, bytes.Length);
        try
        {
            // A failed write becomes an exception, which callers in the window catch.
            if (!CredWriteW(ref cred, 0))
                throw new InvalidOperationException("Passwort konnte nicht gespeichert werden.");
        }
        finally
        {
            // Freed in every case; the buffer is needed only for the duration of the write call.
            Marshal.FreeCoTaskMem(cred.CredentialBlob);
        }
    }

    /// <summary>
    /// Field order mirrors the Win32 CREDENTIALW structure, and strings are marshalled as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
        public string? Comment;
        /// <summary>
        /// Holds the 64-bit FILETIME; it is left at zero when writing.
        /// </summary>
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

    /// <summary>
    /// Releases the buffer that `CredReadW` allocated.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr cred);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CredDeleteW(string target, uint type, uint flags);
}
