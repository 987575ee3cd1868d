/*
 * Tests PasswortErzeuger's generator and checker against each other. Values generated at both
 * length bounds must pass Pruefe, and lengths one past either bound must throw. Crafted strings
 * must be rejected with the exact German message, and the built-in self test must return zero.
 */
using BetaZugang;

namespace BetaZugang.Tests;

public class PasswortErzeugerTests
{
    [Theory]
    [InlineData(PasswortErzeuger.MinLaenge)]
    [InlineData(PasswortErzeuger.MaxLaenge)]
    public void Erzeuge_liefert_einen_Wert_den_Pruefe_annimmt(int laenge)
    {
        var wert = PasswortErzeuger.Erzeuge(laenge);

        Assert.True(PasswortErzeuger.Pruefe(wert, laenge, out var fehler), fehler);
    }

    [Theory]
    [InlineData(PasswortErzeuger.MinLaenge - 1)]
    [InlineData(PasswortErzeuger.MaxLaenge + 1)]
    public void Erzeuge_wirft_ausserhalb_der_Grenzen(int laenge)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => PasswortErzeuger.Erzeuge(laenge));
    }

    /// <summary>
    /// Each value is 12 characters long and misses exactly one requirement, so the expected message
    /// names that requirement. The first case fails only on the requested length of 13.
    /// </summary>
    [Theory]
    [InlineData("Abcdefgh23-_", 13, "Länge 12, erwartet 13.")]
    [InlineData("abcdefgh23-_", 12, "Kein Großbuchstabe.")]
    [InlineData("ABCDEFGH23-_", 12, "Kein Kleinbuchstabe.")]
    [InlineData("Abcdefghjk-_", 12, "Keine Ziffer.")]
    [InlineData("Abcdefgh2345", 12, "Kein Sonderzeichen.")]
    [InlineData("Abcdefgh2 -_", 12, "Nicht im Zeichensatz: ' '.")]
    public void Pruefe_lehnt_ab(string wert, int laenge, string erwarteterFehler)
    {
        Assert.False(PasswortErzeuger.Pruefe(wert, laenge, out var fehler));
        Assert.Equal(erwarteterFehler, fehler);
    }

    [Fact]
    public void Selbsttest_ergibt_null()
    {
        Assert.Equal(0, PasswortErzeuger.SelbsttestAusfuehren());
    }
}
