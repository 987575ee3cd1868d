/*
 * Two mailbox views, Posteingang and Gesendet, with explicit values 0 and 1.
 */
namespace GalriVo.ViewModels;

public enum MailMailboxView
{
    Posteingang = 0,
    Gesendet = 1,
}
