/*
 * Copies text to the clipboard, retrying with growing pauses while another process holds it, and
 * reports success instead of throwing.
 */
using System.Windows;

namespace GalriVo.Services;

/// <summary>
/// Die Zwischenablage kann kurzzeitig belegt sein. Kurze Retries bei COM-Fehler.
/// </summary>
public static class ClipboardHelper
{
    public static bool TrySetText(string text, int maxAttempts = 6)
    {
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < maxAttempts - 1)
            {
                // Waits 40, 80, 120 ms and so on. A COM error on the last attempt fails this
                // filter and is logged by the general catch.
                Thread.Sleep(40 * (attempt + 1));
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("CLIPBOARD", $"SetText fehlgeschlagen: {ex.Message}");
                return false;
            }
        }

        AppDiagnostics.Log("CLIPBOARD", "SetText fehlgeschlagen nach mehreren Versuchen (Zwischenablage belegt).");
        return false;
    }
}
