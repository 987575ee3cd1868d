/*
 * Builds random passwords with RandomNumberGenerator.GetInt32 and checks them. Erzeuge puts one
 * character from each of the four classes into the first slots, fills the rest from AlleZeichen,
 * then shuffles the array. Pruefe tests a value for length, class coverage, VerboteneZeichen and
 * membership in AlleZeichen. SelbsttestAusfuehren runs Erzeuge and Pruefe together and turns the
 * result into an exit code.
 */
using System.Security.Cryptography;

namespace BetaZugang;

/// <summary>
/// Erzeugt kryptografisch sichere Passwoerter.
///
/// Zeichensatz ohne Verwechslungszeichen, in vier Klassen:
/// Grossbuchstaben, Kleinbuchstaben, Ziffern, Sonderzeichen.
///
/// Die Erzeugung nutzt direkt <see cref="RandomNumberGenerator"/>.<c>GetInt32</c>.
/// </summary>
public static class PasswortErzeuger
{
    /// <summary>
    /// MinLaenge must stay at least Klassen.Length (4), because Erzeuge writes one character per
    /// class before filling the rest.
    /// </summary>
    public const int MinLaenge = 12;
    public const int MaxLaenge = 64;
    public const int StandardLaenge = 20;

    private const string Grossbuchstaben = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Kleinbuchstaben = "abcdefghijkmnpqrstuvwxyz";
    private const string Ziffern = "23456789";
    private const string Sonderzeichen = "-_.!?#+*";

    /// <summary>
    /// Je eine Klasse vollstaendig, Rest gleichverteilt, danach mischen.
    /// </summary>
    public static string Erzeuge(int laenge)
    {
        // A length of 11 or 65 throws here, before anything is allocated.
        if (laenge is < MinLaenge or > MaxLaenge)
        {
            throw new ArgumentOutOfRangeException(nameof(laenge));
        }

        var zeichen = new char[laenge];
        // This loop guarantees that each class appears, writing to indices 0 to 3.
        for (int i = 0; i < Klassen.Length; i++)
        {
            zeichen[i] = ZufallsZeichen(Klassen[i]);
        }
        // For length 20, this loop draws the remaining 16 characters from AlleZeichen.
        for (int i = Klassen.Length; i < laenge; i++)
        {
            zeichen[i] = ZufallsZeichen(AlleZeichen);
        }
        // Without the shuffle, the first four positions would always follow the class order.
        Mische(zeichen);
        return new string(zeichen);
    }

    /// <summary>
    /// <c>true</c>, wenn der Wert Laenge und alle vier Klassen hat, nur Zeichen aus dem
    /// zulaessigen Satz enthaelt und kein Verwechslungszeichen.
    /// </summary>
    public static bool Pruefe(string wert, int erwarteteLaenge, out string? fehler)
    {
        fehler = null;
        if (wert.Length != erwarteteLaenge)
        {
            fehler = $"Länge {wert.Length}, erwartet {erwarteteLaenge}.";
            return false;
        }
        // The checks run in order, and only the first failing one sets fehler.
        if (!wert.Any(Grossbuchstaben.Contains))
        {
            fehler = "Kein Großbuchstabe.";
            return false;
        }
        if (!wert.Any(Kleinbuchstaben.Contains))
        {
            fehler = "Kein Kleinbuchstabe.";
            return false;
        }
        if (!wert.Any(Ziffern.Contains))
        {
            fehler = "Keine Ziffer.";
            return false;
        }
        if (!wert.Any(Sonderzeichen.Contains))
        {
            fehler = "Kein Sonderzeichen.";
            return false;
        }
        foreach (var z in wert)
        {
            // A character in VerboteneZeichen is reported as forbidden before the membership test
            // runs.
            if (VerboteneZeichen.Contains(z))
            {
                fehler = $"Verbotenes Zeichen: '{z}'.";
                return false;
            }
            if (!AlleZeichen.Contains(z))
            {
                fehler = $"Nicht im Zeichensatz: '{z}'.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Selbstpruefung ohne GUI und ohne Ausgabe der tatsaechlichen Passwoerter.
    /// Erzeugt 1000 Passwoerter der Standardlaenge sowie je eines fuer einige weitere
    /// Laengen und prueft sie.
    /// </summary>
    public static int SelbsttestAusfuehren()
    {
        const int laenge = StandardLaenge;
        int fehler = 0;
        for (int lauf = 0; lauf < 1000; lauf++)
        {
            var wert = Erzeuge(laenge);
            if (!Pruefe(wert, laenge, out var befund))
            {
                fehler++;
                // Every failure is counted, but only the first five are printed.
                if (fehler <= 5)
                {
                    Console.WriteLine($"Fehler #{fehler} (Lauf {lauf + 1}): {befund}");
                }
            }
        }
        // Stepping by 26 tests lengths 12, 38 and 64, which includes both limits.
        for (int quer = MinLaenge; quer <= MaxLaenge; quer += 26)
        {
            var wert = Erzeuge(quer);
            if (!Pruefe(wert, quer, out var befund))
            {
                fehler++;
                Console.WriteLine($"Fehler bei Länge {quer}: {befund}");
            }
        }
        if (fehler == 0)
        {
            Console.WriteLine($"PasswortErzeuger-Selbsttest OK: 1000 Werte (Länge {laenge}), jede Klasse, keine verbotenen Zeichen.");
        }
        else
        {
            Console.WriteLine($"PasswortErzeuger-Selbsttest FEHLER: {fehler} Prüfungen fehlgeschlagen.");
        }
        // Returns 0 on success and 1 on any failure, for use as a process exit code.
        return fehler == 0 ? 0 : 1;
    }

    private static char ZufallsZeichen(string auswahl)
    {
        // GetInt32(n) returns a value from 0 to n-1, so the index is always valid for a non-empty
        // auswahl.
        return auswahl[RandomNumberGenerator.GetInt32(auswahl.Length)];
    }

    private static void Mische(char[] array)
    {
        for (int i = array.Length - 1; i > 0; i--)
        {
            // Fisher–Yates shuffle: j may equal i, so the bound is i + 1.
            int j = RandomNumberGenerator.GetInt32(i + 1);
            (array[i], array[j]) = (array[j], array[i]);
        }
    }

    /// <summary>
    /// This is the four class strings joined in order, 24+24+8+8 = 64 characters, and it must
    /// change whenever a class changes.
    /// </summary>
    private static readonly string AlleZeichen = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789-_.!?#+*";

    /// <summary>
    /// This order decides which class fills each of the first slots before the shuffle.
    /// </summary>
    private static readonly string[] Klassen = { Grossbuchstaben, Kleinbuchstaben, Ziffern, Sonderzeichen };

    /// <summary>
    /// Only Pruefe reads this set; Erzeuge draws solely from the class strings.
    /// </summary>
    private static readonly HashSet<char> VerboteneZeichen = new("\u0030\u004F\u006F\u0031\u006C\u0049\u0022\u0027\u003A");

}
