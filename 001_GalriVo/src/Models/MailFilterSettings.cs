/*
 * Holds trusted and blocked sender patterns plus known contacts; contact lookups ignore letter
 * case.
 */
namespace GalriVo.Models;

public sealed class MailFilterSettings
{
    public List<TrustedSenderEntry> TrustedSenders { get; set; } = new();
    public List<BlockedSenderEntry> BlockedSenders { get; set; } = new();
    public HashSet<string> KnownContacts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
