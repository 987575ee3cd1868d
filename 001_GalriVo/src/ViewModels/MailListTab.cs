/*
 * Three mail list tabs, Wichtig, Unsicher and Aussortiert, valued 0 to 2.
 */
namespace GalriVo.ViewModels;

public enum MailListTab
{
    Wichtig = 0,
    Unsicher = 1,
    Aussortiert = 2,
}
