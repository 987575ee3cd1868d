/*
 * Lets only one mailbox refresh run at a time by atomically swapping a shared flag, so each
 * successful TryBegin must be followed by End.
 */
using System.Threading;

namespace GalriVo.Services;

/// <summary>Verhindert überlappende Postfach-Aktualisierungen (Doppelklick, Timer, Upload-Folgeschritt).</summary>
public sealed class MailRefreshGate
{
    private int _running;

    public bool TryBegin() =>
        Interlocked.Exchange(ref _running, 1) == 0;

    public void End() =>
        Interlocked.Exchange(ref _running, 0);
}
