/*
 * Reads, writes and deletes UmzugsZugang values by target; Read may return null.
 */
namespace GalriVo.Services;

public interface IUmzugsZugangStore
{
    UmzugsZugang? Read(string target);

    void Write(string target, UmzugsZugang value);

    void Delete(string target);
}
