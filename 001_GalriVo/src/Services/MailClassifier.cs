/*
 * Sorts one incoming mail into a verdict (Wichtig, Unsicher or Aussortiert), a kind, an
 * authentication result and a list of human-readable reasons. Classify runs a fixed cascade of
 * checks, and the first check that matches returns through Finish, so the order of the steps
 * decides which rule wins. Authentication is evaluated once from Authentication-Results headers
 * whose authserv-id the mail marks as trusted, and that result then gates several later steps. The
 * user's MailFilterSettings supply the blocked, trusted and known-contact lists. The remaining
 * helpers work only on their arguments and on static readonly keyword lists and regexes, and the
 * class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalriVo.Models;

namespace GalriVo.Services
{
    // Reihenfolge: Sperrliste -> Freigegebene Absender -> Faelschungscheck -> Anzeigename -> Spam-Ordner
    // -> Rechnung/Zahlung -> Lieferung -> Vertrag/Versicherung -> Massenversand -> Werbung
    // -> Bestaetigungscode -> Bekannte Kontakte -> Behoerden/Kanzlei -> Automatisch -> Person -> Sonstige.
    public static class MailClassifier
    {
        private static readonly Regex EmailInTextRegex = new Regex(
            @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Needs "Az." followed by optional whitespace and at least one non-space character, so
        /// "Az. 12 C 34/21" matches; the leading \b rejects "Kaz. 1", because no word boundary lies
        /// between "K" and "a".
        /// </summary>
        private static readonly Regex AktenzeichenSubjectRegex = new Regex(
            @"\bAz\.\s*\S",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Rechnung, Zahlung, Vertragsende (auch englisch).
        private static readonly Regex FinancialSubjectRegex = new Regex(
            @"\b(?:rechnung(?:en)?|zahlungsbeleg(?:e)?|quittung(?:en)?|receipt(?:s)?|invoice(?:s)?|" +
            @"zahlung(?:en)?|payment(?:s)?|abbuchung(?:en)?|lastschrift(?:en)?|abo\s+pausiert|" +
            @"subscription\s+paused|kündigung(?:en)?|kuendigung(?:en)?|vertragsende)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A subset of the financial terms that names a failed payment or a paused subscription; in
        /// step 6c these terms still pull a delivery mail from a known service into the financial
        /// branch.
        /// </summary>
        private static readonly Regex PaymentProblemSubjectRegex = new Regex(
            @"\b(?:zahlung\s+fehlgeschlagen|payment\s+failed|abo\s+pausiert|subscription\s+paused)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Absenderdienst-Marke (im Anzeigename genannt) -> zugehoerige offizielle
        // Absender-Domains. Steht die Marke im Anzeigename, die echte Absender-Domain passt aber
        // nicht zur Marke, gilt die Nachricht als Maskierung des Absenders (Faelschungscheck).
        private static readonly (string[] Keywords, string[] Domains)[] KnownServiceBrands =
        {
            (new[] { "dhl", "deutsche post" }, new[] { "dhl.de", "dhl.com", "deutschepost.de", "deutsche-post.de" }),
            (new[] { "dpd" }, new[] { "dpd.de", "dpd.com" }),
            (new[] { "hermes", "myhermes" }, new[] { "hermesworld.com", "myhermes.de" }),
            (new[] { "gls" }, new[] { "gls-group.eu", "gls-pakete.de", "gls.de" }),
            (new[] { "ups" }, new[] { "ups.com" }),
            (new[] { "fedex" }, new[] { "fedex.com" }),
            (new[] { "amazon" }, new[] { "amazon.de", "amazon.com", "amazon.co.uk" }),
            (new[] { "paypal" }, new[] { "paypal.de", "paypal.com" }),
            (new[] { "apple" }, new[] { "apple.com", "email.apple.com" }),
            (new[] { "microsoft", "outlook", "office365" }, new[] { "microsoft.com", "outlook.com", "office365.com" }),
            (new[] { "google", "gmail" }, new[] { "google.com", "gmail.com" })
        };

        // Offizielle Domains von Paket- und Versanddiensten -> Lieferung/Tracking duerfen als
        // Wichtig eingestuft werden.
        private static readonly string[] DeliveryServiceDomains =
        {
            "dhl.de", "dhl.com", "deutschepost.de", "deutsche-post.de",
            "dpd.de", "dpd.com",
            "hermesworld.com", "myhermes.de",
            "gls-group.eu", "gls-pakete.de", "gls.de",
            "ups.com", "fedex.com",
            "amazon.de", "amazon.com"
        };

        // Betreff deutet auf Lieferung, Tracking, Bestellung oder Rechnung hin.
        private static readonly string[] DeliverySubjectKeywords =
        {
            "sendung", "paket", "zustellung", "lieferung", "versand", "tracking",
            "bestellung", "bestellt", "rechnung", "warenkorb",
            "shipment", "delivery", "order", "invoice", "tracking"
        };

        // Wortstaemme fuer Vertrags- und Versicherungsbetreffs (Substring-Vergleich).
        private static readonly string[] ContractInsuranceSubjectStems =
        {
            "versicherung", "versicherungsschein", "police", "kfz", "evb", "kündigung", "kuendigung",
            "kündigungsbestätigung", "kuendigungsbestaetigung", "vertrag", "vertragsbestätigung",
            "vertragsbestaetigung", "vertragsänderung", "vertragsaenderung", "beitragsrechnung",
            "beitragsanpassung", "wechsel", "ummeldung", "zulassung", "schadenmeldung", "mahnung",
            "zahlungserinnerung", "frist", "widerruf"
        };

        // Solche Betreffzeilen stempeln sich als Werbung ab: Rabatte, Sale, Freebies usw.
        private static readonly string[] WerbungSubjectStems =
        {
            "rabatt", "gutschein", "sale", "angebot", "aktion", "deal", "gratis",
            "geschenkt", "nur heute", "jetzt sparen", "black friday", "newsletter"
        };

        /// <summary>
        /// Any run of digits followed by a percent sign, with or without a space ("20 %", "50%");
        /// SubjectHasWerbeMarker tests it against the unmodified subject.
        /// </summary>
        private static readonly Regex WerbungPercentSubjectRegex = new Regex(
            @"\d+\s*%",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Lowercase prefixes compared against the trimmed, lowercased preview text; a match alone
        /// makes step 8b sort the mail out as advertising, even without bulk headers.
        /// </summary>
        private static readonly string[] DisplayHintPreviewPrefixes =
        {
            "darstellungsprobleme",
            "im browser öffnen",
            "im browser oeffnen",
            "im browser ansehen",
            "view in browser",
            "wird diese e-mail nicht richtig angezeigt"
        };

        // Displaynamen, die nicht nach einer einzelnen persoenlichen Absenderin klingen.
        private static readonly string[] NonPersonalDisplayNameMarkers =
        {
            "service", "team", "info", "support", "shop", "newsletter"
        };

        // Eindeutige deutsche/englische Floskeln, die auf einen Bestaetigungscode oder
        // Anmeldeversuch hindeuten. Deutet der Betreff darauf hin, gilt die Mail als Automatisch +
        // Unsicher (nicht als Privatnachricht).
        private static readonly string[] VerificationCodeSubjectPhrases =
        {
            "bestaetigungscode", "bestätigungscode", "verifizierungscode", "sicherheitscode",
            "einmalcode", "ihr code", "anmeldeversuch", "passwort zuruecksetzen",
            "passwort zurücksetzen", "confirmation code", "verification code", "security code",
            "one-time code", "one time code", "your code", "login attempt", "reset password",
            "password reset"
        };

        // Wortstaemme, die in sichtbarem deutschem Behoerden- oder Kanzleischriftverkehr vorkommen.
        private static readonly string[] AuthoritySubjectStems =
        {
            "rechtsanwalt", "rechtsanwältin", "kanzlei", "gericht", "bescheid", "mahnung",
            "frist", "finanzamt", "jobcenter", "behoerde", "behörde", "amtsgericht", "landgericht"
        };

        // Precedence-Werte, die Massenversand kennzeichnen.
        private static readonly HashSet<string> BulkPrecedenceValues =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bulk", "junk", "list" };

        /// <summary>
        /// Gmail category hints that count as a bulk signal in HasBulkCharacteristics; each one
        /// present also adds its own reason in AppendBulkReasons.
        /// </summary>
        private static readonly HashSet<string> BulkGmailHints =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "gmail:promotions",
                "gmail:social",
                "gmail:forums"
            };

        /// <summary>
        /// Only these two categories turn the bulk kind into Werbung; a mail carrying only
        /// gmail:forums stays Newsletter.
        /// </summary>
        private static readonly HashSet<string> WerbungGmailHints =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "gmail:promotions",
                "gmail:social"
            };

        private static readonly string[] MassMailLocalPartMarkers =
        {
            "no-reply", "noreply", "donotreply", "newsletter", "marketing", "info"
        };

        private static readonly string[] AutomaticLocalParts =
        {
            "no-reply", "noreply", "donotreply", "mailer-daemon"
        };

        private const string ServiceMismatchReason = "Absender passt nicht zum angegebenen Dienst.";
        /// <summary>
        /// Shared by step 8 and step 8b, so both the header-based and the subject-based advertising
        /// paths give the same first reason.
        /// </summary>
        private const string BulkNewsletterReason = "Newsletter/Werbung";
        private const string AutomaticSystemReason = "Automatische Systemnachricht";
        private const string DeliveryKnownServiceReason = "Lieferung/Bestellung von bekanntem Dienst";

        /// <summary>
        /// Expects non-null mail and settings, because both are dereferenced without checks. Every
        /// return passes through Finish, and the reasons list is filled only by the branch that
        /// returns, so each result carries exactly the reasons of the rule that decided it.
        /// </summary>
        public static MailClassification Classify(MailHeaderInfo mail, MailFilterSettings settings)
        {
            // Collects the reasons of the deciding step; no earlier step writes to it before
            // returning.
            var reasons = new List<string>();

            // Missing or malformed senders are sorted out before the blocked and trusted lists are
            // consulted, so no settings entry can rescue them; "max@" fails because the '@' is the
            // last character, and "@shop.de" fails because the '@' is the first.
            if (string.IsNullOrWhiteSpace(mail.FromAddress) || !TryGetDomain(mail.FromAddress, out var fromDomain))
            {
                return Finish(
                    MailVerdict.Aussortiert,
                    MailKind.Faelschungsverdacht,
                    MailAuthResult.Unbekannt,
                    new List<string> { "Die Absenderadresse fehlt oder ist ungültig." });
            }

            // Lowercased once so that the authentication alignment checks and the Reply-To
            // comparison all see the same form.
            fromDomain = fromDomain.ToLowerInvariant();
            // Computed before the blocked and trusted checks because the trusted branch needs it;
            // later steps reuse this single value.
            var auth = EvaluateAuthentication(mail, fromDomain);
            // Null subjects become empty strings here, so the regex sees no financial term.
            var financialSubject = FinancialSubjectRegex.IsMatch(mail.Subject ?? "");
            // Example: "Ihre Rechnung" gives true; "Rechnung: 20% Rabatt" gives false because of
            // the percent marker. Steps 3 and 6c depend on this flag.
            var financialOhneWerbung = financialSubject && !SubjectHasWerbeMarker(mail.Subject);

            // 1. Gesperrter Absender -> Aussortiert (immer, unabhaengig von der Echtheit).
            if (TryMatchBlocked(mail.FromAddress, fromDomain, settings, out var blockedLabel))
            {
                // The blocked list is checked before the trusted list, so a sender on both lists
                // is sorted out; the result reports Unbekannt instead of the computed
                // authentication.
                reasons.Add($"Der Absender steht auf Ihrer Sperrliste ({blockedLabel}).");
                return Finish(MailVerdict.Aussortiert, MailKind.Unbekannt, MailAuthResult.Unbekannt, reasons);
            }

            // 2. Freigegebener Absender -> Wichtig; verlangt der Eintrag eine bestaetigte Echtheit
            //    und ist sie nicht bestaetigt, bleibt die Nachricht Unsicher.
            if (TryMatchTrusted(mail.FromAddress, fromDomain, settings, out var trustedEntry))
            {
                // Only Bestanden satisfies an entry that requires authentication; a plain
                // Unbekannt, for example a mail with no trusted Authentication-Results, is enough
                // to downgrade it to Unsicher.
                if (trustedEntry.RequireAuthentication && auth != MailAuthResult.Bestanden)
                {
                    reasons.Add("Absender steht auf Ihrer Liste, die Echtheit liess sich aber nicht bestaetigen.");
                    return Finish(MailVerdict.Unsicher, MailKind.FreigegebenerDienst, auth, reasons);
                }

                // An entry that does not require authentication wins even when authentication
                // failed, because no later check runs.
                reasons.Add($"Absender ist als freigegebener Dienst hinterlegt ({trustedEntry.Label}).");
                return Finish(MailVerdict.Wichtig, MailKind.FreigegebenerDienst, auth, reasons);
            }

            // 3. Faelschungsverdacht: Echtheitspruefung fehlgeschlagen, Markenname im Anzeigename passt
            //    nicht zur Absender-Domain oder die Antwortadresse gehoert zu einer fremden Domain.
            //    Finanzielle Betreffzeilen ohne Werbemerkmal bleiben dabei Unsicher.
            if (TryResolveServiceMismatch(mail, fromDomain, auth, out var fakeVerdict, out var fakeKind, out var fakeReason))
            {
                // When the subject is financial and authentication failed, the reason names the
                // failed check instead of the generic service-mismatch text.
                reasons.Add(financialOhneWerbung && auth == MailAuthResult.Fehlgeschlagen
                    ? "Die Echtheitsprüfung des Absenders ist fehlgeschlagen."
                    : fakeReason);
                // A financial subject without advertising markers lowers Aussortiert to Unsicher;
                // for example, display name "PayPal", sender domain pay-info.xyz and subject
                // "Zahlung erhalten" end as Unsicher/Faelschungsverdacht.
                return Finish(financialOhneWerbung ? MailVerdict.Unsicher : fakeVerdict, fakeKind, auth, reasons);
            }

            // 4. Displayname maskiert eine andere Absenderadresse -> Aussortiert.
            if (DisplayNameDeceives(mail.FromDisplayName, fromDomain, out var deceptive))
            {
                // Reached only when step 3 found no brand problem; any address-like text in the
                // display name whose domain differs from the real one decides here.
                reasons.Add($"Im Anzeigenamen steht „{deceptive}“, das passt nicht zur echten Absender-Domain.");
                return Finish(MailVerdict.Aussortiert, MailKind.Faelschungsverdacht, auth, reasons);
            }

            // 5. Spam-Ordner des Mailservers -> Aussortiert als Spamverdacht.
            if (ContainsHint(mail.ServerHints, "folder:spam"))
            {
                // Matched case-insensitively through ContainsHint, so "Folder:Spam" counts as
                // well.
                reasons.Add("Der Mailserver hat die Nachricht als Spam einsortiert.");
                return Finish(MailVerdict.Aussortiert, MailKind.Spamverdacht, auth, reasons);
            }

            // 6b. Bekannter Lieferdienst: Absender-Domain gehoert offiziellem Paketdienst,
            //     Betreff nennt Sendung/Bestellung/Tracking. Ausnahme von der Massen-Mail-Regel.
            var knownDelivery = IsKnownDeliveryNotification(mail, fromDomain, auth, out var deliveryReasons);
            // True only when the subject holds a delivery keyword other than the invoice terms;
            // "Rechnung zu Ihrer Bestellung" from amazon.de gives true through "bestellung", while
            // "Ihre Rechnung" from dhl.de gives false and is left to step 6c.
            var knownDeliveryBeyondInvoice = knownDelivery && DeliverySubjectKeywords.Any(keyword =>
                keyword != "rechnung" && keyword != "invoice" &&
                (mail.Subject ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase));

            // 6c. Rechnung, Zahlung, Zahlungsproblem, Vertragsende ohne Werbemerkmal -> finanziell
            //     wichtige Mail, Echtheit vorausgesetzt. Lieferbenachrichtigungen bekannter Dienste
            //     fallen nur bei einem Zahlungsproblem hierunter. Ohne bestaetigte Echtheit bleibt
            //     die Nachricht Unsicher.
            if (financialOhneWerbung && (!knownDeliveryBeyondInvoice || PaymentProblemSubjectRegex.IsMatch(mail.Subject ?? "")))
            {
                // Unbekannt is treated like a failure here: without a confirmed Bestanden, a
                // financial mail never becomes Wichtig.
                if (auth != MailAuthResult.Bestanden)
                {
                    reasons.Add("Rechnung, Zahlung oder Vertragsende: Die Echtheit des Absenders konnte nicht bestätigt werden.");
                    return Finish(MailVerdict.Unsicher, MailKind.Unbekannt, auth, reasons);
                }

                reasons.Add("Wichtige Nachricht zu Rechnung, Zahlung oder Vertragsende; die Echtheit des Absenders wurde bestätigt.");
                // Reported as FreigegebenerDienst even though the sender is on no settings list;
                // the kind comes from the confirmed authentication and the subject.
                return Finish(MailVerdict.Wichtig, MailKind.FreigegebenerDienst, auth, reasons);
            }

            // 6d. Lieferung/Bestellung von bekanntem Dienst ohne finanziellen Werbebetreff -> Wichtig.
            if (knownDelivery && (!financialSubject || !SubjectHasWerbeMarker(mail.Subject)))
            {
                // Skipped only when the subject is both financial and advertising; "Paket
                // unterwegs – 10% Rabatt" from dpd.de still counts as Wichtig because it has no
                // financial term, while "Rechnung: 10% Rabatt" from amazon.de falls through.
                reasons.AddRange(deliveryReasons);
                return Finish(MailVerdict.Wichtig, MailKind.FreigegebenerDienst, auth, reasons);
            }

            // 7. Vertrag/Versicherung Sicherheitsliste: Betreff enthaelt eines der vielsagenden
            //    Schluesselwoerter -> Wichtig, Vorrang vor der Massen-Mail-Regel.
            if (TryClassifyContractInsurance(mail, auth, out var insuranceStem))
            {
                // The stem shown is the first one in list order that occurs in the subject;
                // "Kündigungsbestätigung" reports "kündigung", because that stem comes before
                // "kündigungsbestätigung".
                reasons.Add($"Vertrag/Versicherung: {insuranceStem}");
                return Finish(MailVerdict.Wichtig, MailKind.FreigegebenerDienst, auth, reasons);
            }

            // 8. Massen-Mail-Merkmale (List-Unsubscribe, List-Id, Precedence bulk/list/junk,
            //    Gmail-Kategorien) -> Aussortiert als Newsletter/Werbung.
            if (HasBulkCharacteristics(mail, out var bulkKind))
            {
                // The shared newsletter reason always comes first; AppendBulkReasons then adds the
                // specific header and category reasons.
                reasons.Add(BulkNewsletterReason);
                AppendBulkReasons(mail, reasons, bulkKind);
                return Finish(MailVerdict.Aussortiert, bulkKind, auth, reasons);
            }

            // 8b. Werbung ohne Massensendungs-Kopfzeilen: typische Rabatt-, Verkauf- oder Angebots-
            //     Betreffzeile oder Vorschauhinweis (Darstellungsprobleme).
            if (IsWerbungWithoutBulkHeaders(mail, out var werbungReason))
            {
                // The reason is always BulkNewsletterReason, because IsWerbungWithoutBulkHeaders
                // sets no other text.
                reasons.Add(werbungReason);
                return Finish(MailVerdict.Aussortiert, MailKind.Werbung, auth, reasons);
            }

            // 8c. Bestaetigungscode oder Anmeldeversuch: eindeutige Floskel im Betreff -> Automatisch
            //     + Unsicher, nicht als Privatnachricht behandeln.
            if (IsVerificationCodeSubject(mail.Subject, out var codeReason))
            {
                // Placed after the bulk and advertising checks, so a code mail with a
                // List-Unsubscribe header is sorted out as a newsletter before this step runs.
                reasons.Add(codeReason);
                return Finish(MailVerdict.Unsicher, MailKind.Automatisch, auth, reasons);
            }

            // 9. Bereits angeschriebene Adresse (gepflegte Liste) -> Wichtig (personlich).
            if (IsKnownContact(mail.FromAddress, settings))
            {
                // Comes after the bulk and advertising steps, so a newsletter sent from a known
                // contact's address is still sorted out.
                reasons.Add("Sie haben in der Vergangenheit schon an diese Absenderadresse geschrieben.");
                return Finish(MailVerdict.Wichtig, MailKind.BekannterKontakt, auth, reasons);
            }

            // 10. Unbekannter Absender mit Behoerden- oder Kanzleischriftverkehr im sichtbaren Betreff.
            if (TryClassifyUnknownPersonal(mail, fromDomain, auth, out var personalVerdict, out var personalKind, out var personalReasons))
            {
                // This helper returns true only with Wichtig/Person, so its defaults of Unsicher
                // never reach the result.
                reasons.AddRange(personalReasons);
                return Finish(personalVerdict, personalKind, auth, reasons);
            }

            // 11. Automatische Systemnachricht -> Unsicher (nicht blind als Spam).
            if (IsAutomaticSystemMail(mail, out var automaticReason))
            {
                // Ends as Unsicher, never Aussortiert, so automated mails stay visible.
                reasons.Add(automaticReason);
                return Finish(MailVerdict.Unsicher, MailKind.Automatisch, auth, reasons);
            }

            // 12. Sonstige persoenlich aussehende Nachricht -> Wichtig; fehlende
            //     Authentication-Results werden als Grund vermerkt.
            if (LooksLikePersonDisplayName(mail.FromDisplayName))
            {
                // Reached only after every bulk, advertising and automation check has failed,
                // which is what this reason asserts.
                reasons.Add("Kein Merkmal von Massenversand; sieht nach einer persoenlichen Nachricht aus.");
                if (auth == MailAuthResult.Unbekannt)
                    reasons.Add("Ohne Authentication-Results konnte die Echtheit nicht geprüft werden.");
                return Finish(MailVerdict.Wichtig, MailKind.Person, auth, reasons);
            }

            // Fallback for everything no rule claimed, for example a single-word or all-uppercase
            // display name with no other markers.
            reasons.Add("Absender wirkt nicht wie eine persoenliche Nachricht.");
            if (auth == MailAuthResult.Unbekannt)
                reasons.Add("Ohne Authentication-Results konnte die Echtheit nicht geprüft werden.");
            return Finish(MailVerdict.Unsicher, MailKind.Unbekannt, auth, reasons);
        }

        /// <summary>
        /// Order of checks: failed authentication excludes the mail first, then a stem must occur,
        /// then advertising markers veto it. The out value is reset on the veto, so callers never
        /// see a stem alongside false.
        /// </summary>
        private static bool TryClassifyContractInsurance(MailHeaderInfo mail, MailAuthResult auth, out string matchedStem)
        {
            matchedStem = "";
            // Eine fehlgeschlagene Echtheitspruefung schliesst die Sicherheitsliste aus.
            if (auth == MailAuthResult.Fehlgeschlagen)
            {
                return false;
            }

            if (!TryFindContractInsuranceStem(mail.Subject, out matchedStem))
            {
                return false;
            }

            // Werbemerkmale im Betreff (Rabatt, Sale, Gutschein, ...) haben Vorrang, auch wenn
            // der Betreff "Vertrag", "Wechsel" oder "Versicherung" erwaehnt.
            if (SubjectHasWerbeMarker(mail.Subject))
            {
                matchedStem = "";
                return false;
            }

            return true;
        }

        private static bool TryFindContractInsuranceStem(string? subject, out string stem)
        {
            stem = "";
            if (string.IsNullOrWhiteSpace(subject))
                return false;
            // Lowercased and compared ordinally, which is why the list carries both umlaut and
            // ae/oe spellings; the match is a plain substring, so "fristgerecht" hits "frist".
            var subjectLower = subject.ToLowerInvariant();
            foreach (var candidate in ContractInsuranceSubjectStems)
            {
                if (subjectLower.Contains(candidate, StringComparison.Ordinal))
                {
                    stem = candidate;
                    return true;
                }
            }

            return false;
        }

        private static bool SubjectHasWerbeMarker(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return false;

            // "Transaktion" holds the stem "aktion" but names a payment, not a promotion.
            var subjectLower = subject.ToLowerInvariant().Replace("transaktion", "", StringComparison.Ordinal);
            // Tested on the original subject, so the digit-percent pattern applies regardless of
            // the Transaktion removal.
            if (WerbungPercentSubjectRegex.IsMatch(subject))
                return true;

            // Substring test against the lowercased subject with every "transaktion" removed;
            // "Transaktion bestätigt" therefore finds no "aktion" and returns false.
            foreach (var candidate in WerbungSubjectStems)
            {
                if (subjectLower.Contains(candidate, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private static bool IsWerbungWithoutBulkHeaders(MailHeaderInfo mail, out string reason)
        {
            // Set before the checks so that the caller always receives the shared newsletter text
            // when this returns true.
            reason = BulkNewsletterReason;
            if (SubjectHasWerbeMarker(mail.Subject))
                return true;

            if (PreviewStartsWithDisplayHint(mail.Preview))
                return true;

            return false;
        }

        internal static bool PreviewStartsWithDisplayHint(string? preview)
        {
            if (string.IsNullOrWhiteSpace(preview))
                return false;

            // Trimmed first, so leading whitespace or line breaks in the preview do not hide the
            // prefix.
            var previewLower = preview.Trim().ToLowerInvariant();
            foreach (var prefix in DisplayHintPreviewPrefixes)
            {
                if (previewLower.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Three rules must all hold: at least two words, not every letter uppercase, and no
        /// non-personal marker as a substring. "Anna Schmidt" passes; "Martina" (one word), "ACME
        /// GMBH" (all caps) and "Shop Berlin" (marker) fail.
        /// </summary>
        internal static bool LooksLikePersonDisplayName(string? displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return false;

            var trimmed = displayName.Trim();
            // A null separator array makes Split break on any whitespace, and RemoveEmptyEntries
            // ignores repeated spaces.
            var parts = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return false;

            var letters = trimmed.Where(char.IsLetter).ToArray();
            // The Length check keeps letterless names such as "123 456" from being rejected here,
            // because All would be true for an empty array.
            if (letters.Length > 0 && letters.All(char.IsUpper))
                return false;

            var lower = trimmed.ToLowerInvariant();
            foreach (var marker in NonPersonalDisplayNameMarkers)
            {
                if (lower.Contains(marker, StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Three outcomes: a failed authentication counts as forgery at once, even without a brand;
        /// a brand in the display name whose domains do not cover the sender gives Aussortiert; a
        /// matching brand with a foreign Reply-To gives Unsicher. Example: "DHL Paket" from
        /// dhl-versand.info is Aussortiert, while the same name from mail.dhl.de passes on to the
        /// Reply-To check.
        /// </summary>
        private static bool TryResolveServiceMismatch(
            MailHeaderInfo mail,
            string fromDomain,
            MailAuthResult auth,
            out MailVerdict verdict,
            out MailKind kind,
            out string reason)
        {
            verdict = MailVerdict.Aussortiert;
            kind = MailKind.Faelschungsverdacht;
            reason = ServiceMismatchReason;

            if (auth == MailAuthResult.Fehlgeschlagen)
                return true;

            if (!TryGetReferencedServiceBrand(mail, out var referencedBrand))
                return false;

            // Subdomains of a brand domain are accepted, so "email.amazon.de" satisfies
            // "amazon.de".
            if (!referencedBrand.Domains.Any(d => DomainMatchesRegistered(fromDomain, d)))
                return true;

            // Runs only when a brand was named and the domain fitted; mails that name no brand
            // never reach the Reply-To comparison.
            if (TryGetReplyToForeignDomain(mail, fromDomain, out _))
            {
                verdict = MailVerdict.Unsicher;
                kind = MailKind.Faelschungsverdacht;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first brand in table order whose keyword occurs as a whole word, so "Amazon
        /// via PayPal" is checked only against the Amazon domains.
        /// </summary>
        private static bool TryGetReferencedServiceBrand(MailHeaderInfo mail, out (string[] Keywords, string[] Domains) brand)
        {
            var displayName = (mail.FromDisplayName ?? "").ToLowerInvariant();
            foreach (var entry in KnownServiceBrands)
            {
                foreach (var keyword in entry.Keywords)
                {
                    if (ContainsServiceKeyword(displayName, keyword))
                    {
                        brand = entry;
                        return true;
                    }
                }
            }

            brand = default;
            return false;
        }

        /// <summary>
        /// Whole-word search: the character on each side of a hit must be neither a letter nor a
        /// digit. "ups" is rejected inside "groups" but accepted in "UPS Versand"; keywords with
        /// spaces such as "deutsche post" work because only their ends are checked.
        /// </summary>
        private static bool ContainsServiceKeyword(string haystack, string keyword)
        {
            if (keyword.Length == 0)
                return false;

            var searchFrom = 0;
            while (searchFrom <= haystack.Length - keyword.Length)
            {
                var index = haystack.IndexOf(keyword, searchFrom, StringComparison.Ordinal);
                if (index < 0)
                    break;

                var boundaryBefore = index == 0 || !char.IsLetterOrDigit(haystack[index - 1]);
                var endIndex = index + keyword.Length;
                var boundaryAfter = endIndex >= haystack.Length || !char.IsLetterOrDigit(haystack[endIndex]);
                if (boundaryBefore && boundaryAfter)
                    return true;

                // Advancing by one keeps searching after a rejected hit, so "upsilon ups" still
                // matches on its second occurrence.
                searchFrom = index + 1;
            }

            return false;
        }

        /// <summary>
        /// A Reply-To counts as foreign unless its domain equals the From domain or is a subdomain
        /// of it. The direction matters: From news.shop.de with Reply-To shop.de is foreign,
        /// because "shop.de" does not end with ".news.shop.de".
        /// </summary>
        private static bool TryGetReplyToForeignDomain(MailHeaderInfo mail, string fromDomain, out string replyDomain)
        {
            replyDomain = "";
            if (string.IsNullOrWhiteSpace(mail.ReplyToAddress))
                return false;

            if (!TryGetDomain(mail.ReplyToAddress, out replyDomain))
                return false;

            replyDomain = replyDomain.ToLowerInvariant();
            return !DomainMatchesRegistered(replyDomain, fromDomain);
        }

        /// <summary>
        /// Three conditions must all hold: authentication did not fail (Unbekannt is accepted), the
        /// sender is a delivery domain or one of its subdomains, and the subject has a delivery
        /// keyword.
        /// </summary>
        private static bool IsKnownDeliveryNotification(
            MailHeaderInfo mail,
            string fromDomain,
            MailAuthResult auth,
            out List<string> reasons)
        {
            reasons = new List<string>();
            if (auth == MailAuthResult.Fehlgeschlagen)
                return false;

            var hasDeliveryDomain = DeliveryServiceDomains.Any(d => DomainMatchesRegistered(fromDomain, d));
            if (!hasDeliveryDomain)
                return false;

            if (!SubjectIndicatesDelivery(mail.Subject))
                return false;

            // The single reason is copied into the result by step 6d.
            reasons.Add(DeliveryKnownServiceReason);
            return true;
        }

        private static bool SubjectIndicatesDelivery(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return false;

            // Lowercased substring matching; the list also holds "rechnung" and "invoice", so an
            // invoice subject from a delivery domain counts as a delivery here, and Classify
            // separates that case again through knownDeliveryBeyondInvoice.
            var subjectLower = subject.ToLowerInvariant();
            foreach (var keyword in DeliverySubjectKeywords)
            {
                if (subjectLower.Contains(keyword, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Any single phrase as a lowercase substring suffices; the reason is always the shared
        /// automatic-system text.
        /// </summary>
        private static bool IsVerificationCodeSubject(string? subject, out string reason)
        {
            reason = "";
            if (string.IsNullOrWhiteSpace(subject))
                return false;

            var subjectLower = subject.ToLowerInvariant();
            foreach (var phrase in VerificationCodeSubjectPhrases)
            {
                if (subjectLower.Contains(phrase, StringComparison.Ordinal))
                {
                    reason = AutomaticSystemReason;
                    return true;
                }
            }

            return false;
        }

        private static bool TryClassifyUnknownPersonal(
            MailHeaderInfo mail,
            string fromDomain,
            MailAuthResult auth,
            out MailVerdict verdict,
            out MailKind kind,
            out List<string> reasons)
        {
            // These defaults only matter for the out parameters on false; the only true path sets
            // Wichtig and adds its reason.
            reasons = new List<string>();
            verdict = MailVerdict.Unsicher;
            kind = MailKind.Person;
            // A failed authentication keeps even a court or authority subject from becoming
            // Wichtig; such mails then fall through to the later steps.
            if (auth == MailAuthResult.Fehlgeschlagen)
                return false;

            if (HasAuthorityCorrespondenceMarkers(mail.Subject))
            {
                verdict = MailVerdict.Wichtig;
                reasons.Add("Betreff deutet auf Behoerden- oder Kanzleischriftverkehr hin.");
                return true;
            }

            return false;
        }

        private static bool HasAuthorityCorrespondenceMarkers(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return false;

            // The Aktenzeichen pattern is tested on the original subject before the lowercase stem
            // scan; either one alone is enough.
            if (AktenzeichenSubjectRegex.IsMatch(subject))
                return true;

            var subjectLower = subject.ToLowerInvariant();
            foreach (var stem in AuthoritySubjectStems)
            {
                if (subjectLower.Contains(stem, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Enforces that every result carries at least one reason and no blank one; a helper that
        /// returned true with an empty reason string would make Classify throw
        /// InvalidOperationException here.
        /// </summary>
        private static MailClassification Finish(
            MailVerdict verdict,
            MailKind kind,
            MailAuthResult auth,
            List<string> reasons)
        {
            if (reasons.Count == 0 || reasons.Any(string.IsNullOrWhiteSpace))
            {
                throw new InvalidOperationException(
                    "Jede Einstufung braucht mindestens einen nicht leeren Grund.");
            }

            return new MailClassification(verdict, kind, auth, reasons);
        }

        private static bool TryMatchBlocked(string fromAddress, string fromDomain, MailFilterSettings settings, out string label)
        {
            // The first entry in settings order that matches wins, and its label is shown in the
            // reason.
            foreach (var entry in settings.BlockedSenders)
            {
                if (PatternMatches(fromAddress, fromDomain, entry.Pattern))
                {
                    label = entry.Label;
                    return true;
                }
            }

            label = "";
            return false;
        }

        private static bool TryMatchTrusted(string fromAddress, string fromDomain, MailFilterSettings settings, out TrustedSenderEntry? entry)
        {
            foreach (var candidate in settings.TrustedSenders)
            {
                if (PatternMatches(fromAddress, fromDomain, candidate.Pattern))
                {
                    // Non-null whenever this returns true, which the trusted branch in Classify
                    // relies on when it reads the entry.
                    entry = candidate;
                    return true;
                }
            }

            entry = null;
            return false;
        }

        // Muster ohne @ gilt fuer die ganze Domain (auch Subdomains); Muster mit @ ist eine genaue Adresse.
        private static bool PatternMatches(string fromAddress, string fromDomain, string? pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return false;

            pattern = pattern.Trim();
            if (pattern.Contains('@', StringComparison.Ordinal))
            {
                return string.Equals(fromAddress.Trim(), pattern, StringComparison.OrdinalIgnoreCase);
            }

            // Patterns without '@' are compared as domains, so "example.org" matches
            // "mail.example.org" but not "badexample.org"; address patterns are compared to the
            // trimmed sender address, ignoring case.
            var patternDomain = pattern.ToLowerInvariant();
            return DomainMatchesRegistered(fromDomain, patternDomain);
        }

        /// <summary>
        /// Equal, or a subdomain through a dot boundary: "mail.dhl.de" matches "dhl.de", while
        /// "fakedhl.de" does not, because the dot is required. Blank input on either side gives
        /// false.
        /// </summary>
        internal static bool DomainMatchesRegistered(string domain, string registeredDomain)
        {
            if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(registeredDomain))
                return false;

            domain = domain.ToLowerInvariant();
            registeredDomain = registeredDomain.ToLowerInvariant();
            return domain.Equals(registeredDomain, StringComparison.Ordinal)
                || domain.EndsWith("." + registeredDomain, StringComparison.Ordinal);
        }

        private static bool IsKnownContact(string fromAddress, MailFilterSettings settings)
        {
            // Only whole addresses are compared, trimmed and ignoring case; known contacts have no
            // domain matching.
            var address = fromAddress.Trim();
            foreach (var known in settings.KnownContacts)
            {
                if (string.Equals(known.Trim(), address, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only Authentication-Results lines whose authserv-id is in the mail's trusted set count;
        /// without such lines the result is Unbekannt. Precedence: dmarc=fail wins, then any
        /// aligned pass, then dkim and spf both failing, else Unbekannt. Example: dmarc=pass with
        /// spf=fail gives Bestanden; dkim=fail alone gives Unbekannt.
        /// </summary>
        private static MailAuthResult EvaluateAuthentication(MailHeaderInfo mail, string fromDomain)
        {
            if (mail.TrustedAuthServIds == null || mail.TrustedAuthServIds.Count == 0)
                return MailAuthResult.Unbekannt;

            var resultLines = new List<string>();
            foreach (var line in GetHeaderValues(mail.Headers, "Authentication-Results"))
            {
                if (IsTrustedAuthenticationResultsLine(line, mail.TrustedAuthServIds))
                    resultLines.Add(line);
            }

            if (resultLines.Count == 0)
                return MailAuthResult.Unbekannt;

            // The flags accumulate over every trusted line and segment, so results from different
            // lines combine.
            var dmarcFail = false;
            var dmarcPass = false;
            var dkimPass = false;
            var dkimFail = false;
            var spfPass = false;
            var spfFail = false;

            foreach (var line in resultLines)
            {
                foreach (var segment in SplitAuthenticationSegments(line))
                {
                    // Failures are recorded regardless of which domain they refer to; only the
                    // pass flags below require alignment with the From domain.
                    if (Regex.IsMatch(segment, @"\bdmarc\s*=\s*fail\b", RegexOptions.IgnoreCase))
                        dmarcFail = true;
                    if (Regex.IsMatch(segment, @"\bdmarc\s*=\s*pass\b", RegexOptions.IgnoreCase))
                        dmarcPass = true;
                    if (Regex.IsMatch(segment, @"\bdkim\s*=\s*fail\b", RegexOptions.IgnoreCase))
                        dkimFail = true;
                    if (Regex.IsMatch(segment, @"\bspf\s*=\s*(fail|softfail)\b", RegexOptions.IgnoreCase))
                        spfFail = true;

                    // A DKIM pass counts only when header.d or header.i equals the From domain or
                    // is a subdomain of it.
                    if (Regex.IsMatch(segment, @"\bdkim\s*=\s*pass\b", RegexOptions.IgnoreCase)
                        && DkimDomainMatches(segment, fromDomain))
                    {
                        dkimPass = true;
                    }

                    // An SPF pass counts only when smtp.mailfrom carries an address whose domain
                    // equals the From domain or is a subdomain of it.
                    if (Regex.IsMatch(segment, @"\bspf\s*=\s*pass\b", RegexOptions.IgnoreCase)
                        && SpfMailFromMatches(segment, fromDomain))
                    {
                        spfPass = true;
                    }
                }
            }

            // A DMARC failure overrides any pass found on the same or another line.
            if (dmarcFail)
                return MailAuthResult.Fehlgeschlagen;

            if (dmarcPass || dkimPass || spfPass)
                return MailAuthResult.Bestanden;

            // A single DKIM or SPF failure is not enough; both must fail without any aligned pass.
            if (dkimFail && spfFail)
                return MailAuthResult.Fehlgeschlagen;

            return MailAuthResult.Unbekannt;
        }

        private static bool IsTrustedAuthenticationResultsLine(string line, IReadOnlySet<string> trustedAuthServIds)
        {
            var authServId = ExtractAuthServId(line);
            if (authServId.Length == 0)
                return false;

            foreach (var trusted in trustedAuthServIds)
            {
                // Blank entries in the trusted set are skipped, so they never match an empty
                // authserv-id.
                if (string.IsNullOrWhiteSpace(trusted))
                    continue;
                if (string.Equals(authServId, trusted.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The authserv-id is the text before the first ';' with a trailing version number removed,
        /// so "mx.local 1; spf=pass" gives "mx.local". A line without ';' uses the whole line.
        /// </summary>
        private static string ExtractAuthServId(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return "";

            var semicolon = line.IndexOf(';');
            var head = semicolon >= 0 ? line[..semicolon] : line;
            return Regex.Replace(head.Trim(), @"\s+\d+$", "").Trim();
        }

        /// <summary>
        /// Each method result is evaluated separately, which keeps a domain from one result from
        /// aligning another; the leading authserv-id part is yielded as a segment too.
        /// </summary>
        private static IEnumerable<string> SplitAuthenticationSegments(string line)
        {
            foreach (var part in line.Split(';'))
            {
                var segment = part.Trim();
                if (segment.Length > 0)
                    yield return segment;
            }
        }

        private static bool DkimDomainMatches(string segment, string fromDomain)
        {
            var headerD = Regex.Match(segment, @"\bheader\.d\s*=\s*([^;\s]+)", RegexOptions.IgnoreCase);
            if (headerD.Success && DomainMatchesRegistered(NormalizeAuthDomain(headerD.Groups[1].Value), fromDomain))
                return true;

            var headerI = Regex.Match(segment, @"\bheader\.i\s*=\s*@?([^;\s]+)", RegexOptions.IgnoreCase);
            if (headerI.Success && DomainMatchesRegistered(NormalizeAuthDomain(headerI.Groups[1].Value), fromDomain))
                return true;

            return false;
        }

        private static bool SpfMailFromMatches(string segment, string fromDomain)
        {
            var mailFrom = Regex.Match(segment, @"\bsmtp\.mailfrom\s*=\s*([^;\s]+)", RegexOptions.IgnoreCase);
            if (!mailFrom.Success)
                return false;

            // TryGetDomain needs an '@', so a bare value such as "smtp.mailfrom=shop.de" yields no
            // domain and no SPF pass.
            if (!TryGetDomain(mailFrom.Groups[1].Value.Trim(), out var mailFromDomain))
                return false;

            return DomainMatchesRegistered(mailFromDomain, fromDomain);
        }

        private static string NormalizeAuthDomain(string value)
        {
            // TrimStart removes every leading '@', so the returned value never starts with one.
            value = value.Trim().TrimStart('@');
            return value.StartsWith('@') ? value[1..] : value;
        }

        private static bool DisplayNameDeceives(string? displayName, string fromDomain, out string deceptiveAddress)
        {
            deceptiveAddress = "";
            if (string.IsNullOrWhiteSpace(displayName))
                return false;

            foreach (Match match in EmailInTextRegex.Matches(displayName))
            {
                var candidate = match.Value;
                // Matches whose domain cannot be split off are skipped instead of counted as
                // deceptive.
                if (!TryGetDomain(candidate, out var candidateDomain))
                    continue;
                if (DomainMatchesRegistered(candidateDomain, fromDomain))
                    continue;

                deceptiveAddress = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any one of four signals is enough. The kind becomes Werbung only through the promotions
        /// or social hint; a mail that has only List-Unsubscribe stays Newsletter.
        /// </summary>
        private static bool HasBulkCharacteristics(MailHeaderInfo mail, out MailKind bulkKind)
        {
            bulkKind = MailKind.Newsletter;
            var listUnsubscribe = HasHeader(mail.Headers, "List-Unsubscribe");
            var listId = HasHeader(mail.Headers, "List-Id");
            var precedenceBulk = HasBulkPrecedence(mail.Headers);
            var gmailBulk = mail.ServerHints.Any(h => BulkGmailHints.Contains(h));

            if (!listUnsubscribe && !listId && !precedenceBulk && !gmailBulk)
                return false;

            if (mail.ServerHints.Any(h => WerbungGmailHints.Contains(h)))
                bulkKind = MailKind.Werbung;

            return true;
        }

        private static void AppendBulkReasons(MailHeaderInfo mail, List<string> reasons, MailKind bulkKind)
        {
            // Only one of the two list headers is reported; List-Id appears only when
            // List-Unsubscribe is missing.
            if (HasHeader(mail.Headers, "List-Unsubscribe"))
                reasons.Add("Die Mail enthält List-Unsubscribe (typisch für Newsletter oder Werbung).");
            else if (HasHeader(mail.Headers, "List-Id"))
                reasons.Add("Die Mail enthält eine List-Id (typisch für Verteiler).");

            if (HasBulkPrecedence(mail.Headers))
                reasons.Add("Die Kopfzeile Precedence kennzeichnet Massenversand.");

            foreach (var hint in mail.ServerHints.Where(h => BulkGmailHints.Contains(h)))
                reasons.Add($"Der Mailserver hat die Kategorie „{hint}“ gesetzt.");

            if (bulkKind == MailKind.Werbung)
            {
                // Skipped when any reason already in the list, including those added by the caller
                // before this call, mentions Werbung.
                if (!reasons.Any(r => r.Contains("Werbung", StringComparison.OrdinalIgnoreCase)))
                    reasons.Add("Der Server ordnet die Nachricht der Werbe-Kategorie zu.");
            }
        }

        private static bool HasBulkPrecedence(IReadOnlyDictionary<string, IReadOnlyList<string>> headers)
        {
            foreach (var value in GetHeaderValues(headers, "Precedence"))
            {
                // Values are trimmed and compared case-insensitively through the set, so "Bulk "
                // matches.
                if (BulkPrecedenceValues.Contains(value.Trim()))
                    return true;
            }

            return false;
        }

        private static bool IsAutomaticSystemMail(MailHeaderInfo mail, out string reason)
        {
            if (ContainsHint(mail.ServerHints, "gmail:updates"))
            {
                reason = "Der Mailserver hat die Kategorie „gmail:updates“ gesetzt (automatische Mitteilung).";
                return true;
            }

            foreach (var value in GetHeaderValues(mail.Headers, "Auto-Submitted"))
            {
                if (!string.Equals(value.Trim(), "no", StringComparison.OrdinalIgnoreCase))
                {
                    reason = "Die Kopfzeile Auto-Submitted zeigt eine automatische Systemmail.";
                    return true;
                }
            }

            if (TryGetLocalPart(mail.FromAddress, out var localPart)
                && AutomaticLocalParts.Contains(localPart, StringComparer.OrdinalIgnoreCase))
            {
                reason = "Die Absenderadresse wirkt wie ein automatisches System (z. B. no-reply).";
                return true;
            }

            reason = "";
            return false;
        }

        private static bool HasHeader(IReadOnlyDictionary<string, IReadOnlyList<string>> headers, string name)
        {
            // Blank values are dropped by GetHeaderValues, so a header present only with an empty
            // value counts as absent.
            return GetHeaderValues(headers, name).Count > 0;
        }

        private static List<string> GetHeaderValues(IReadOnlyDictionary<string, IReadOnlyList<string>> headers, string name)
        {
            var result = new List<string>();
            // A null dictionary behaves like a mail without headers.
            if (headers == null)
                return result;

            foreach (var kv in headers)
            {
                // Keys are compared ignoring case, and every matching key contributes, so
                // differently cased duplicates are merged into one list.
                if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var value in kv.Value)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                        result.Add(value);
                }
            }

            return result;
        }

        private static bool ContainsHint(IReadOnlySet<string> hints, string expected)
        {
            // Tries the set's own lookup first, then a case-insensitive scan for sets built with a
            // case-sensitive comparer.
            return hints.Contains(expected) || hints.Any(h => string.Equals(h, expected, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryGetDomain(string address, out string domain)
        {
            domain = "";
            var at = address.LastIndexOf('@');
            if (at <= 0 || at >= address.Length - 1)
                return false;

            domain = address[(at + 1)..].Trim();
            return domain.Length > 0;
        }

        private static bool TryGetLocalPart(string address, out string localPart)
        {
            localPart = "";
            var at = address.LastIndexOf('@');
            if (at <= 0)
                return false;

            // Everything before the last '@', trimmed; an address with nothing before it yields
            // false.
            localPart = address[..at].Trim();
            return localPart.Length > 0;
        }
    }
}
