using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Agent.Core;

/// <summary>A mail's likelihood that it asks for more work, and the request phrase to use.</summary>
public sealed record ChangeRequest(int Score, string Sentence);

/// <summary>
/// The detector decides whether a mail carries more work for the lead or not, so
/// it can be tested without a mailbox.
/// </summary>
/// <remarks>
/// It looks only as far as the part <see cref="MailText.NewPart"/> names as the
/// sender's own words.  The score adds up what the mail as a whole asks for;
/// the sentence with the highest score of its own is returned as the request.
/// </remarks>
public static partial class ChangeRequestScore
{
    /// <summary>Below this score a mail is left alone.</summary>
    public const int Threshold = 5;

    public static ChangeRequest Of(MailMessage mail)
    {
        if (mail.AutoReply || IsMachine(mail.From))
            return new ChangeRequest(0, "");

        var sent = MailText.NewPart(mail.Body);
        var text = $"{mail.Subject}\n{sent}";
        // Bulk words are sought in the subject and new part together, so one "unsubscribe"
        // silences the whole mail.
        if (Has(text, Bulk))
            return new ChangeRequest(0, "");

        // The subject is cleaned before splitting so it can score as a sentence of its own.
        var sentences = Sentences(MailText.CleanSubject(mail.Subject)).Concat(Sentences(sent)).ToList();
        var best = (Sentence: "", Score: 0);
        var extra = false;
        var change = false;
        var asked = false;
        foreach (var sentence in sentences)
        {
            // "Extra informatie" and the like answer a question of ours; they do not mean "extra".
            var stripped = Remove(sentence, NotExtra);

            var hasExtra = Has(stripped, Extra);
            var hasChange = Has(stripped, Change);
            // The request test reads the unstripped sentence, so a request word inside a removed
            // phrase still counts.
            var requested = sentence.Contains('?') || Has(sentence, Request);
            extra |= hasExtra;
            change |= hasChange;
            asked |= (hasExtra || hasChange) && requested;

            // Each sentence scores at most 8: 3 for extra work, 3 for a change, 2 more when either
            // comes with a question mark or a request word.
            var score = (hasExtra ? 3 : 0) + (hasChange ? 3 : 0) + ((hasExtra || hasChange) && requested ? 2 : 0);
            // Strictly greater keeps the first of equal sentences, and the subject comes first;
            // with no scoring sentence the result is empty.
            if (score > best.Score)
                best = (sentence, score);
        }
        // The mail score takes each signal once, whichever sentence carried it, so one sentence
        // with "extra" and another with "wijzigen?" give 3 + 3 + 2 = 8.
        var total = (extra ? 3 : 0) + (change ? 3 : 0) + (asked ? 2 : 0);

        if (mail.AttachmentNames.Any(IsRevisedDrawing))
            total += 2;

        // Invoices, reminders and thanks count against the mail unless something was asked.
        if (Has(text, Against) && !asked)
            total -= 3;

        // The penalty can push the score below zero; it is floored at 0, so an invoice with a
        // revised drawing scores 0 + 2 - 3, which becomes 0.
        return new ChangeRequest(Math.Max(0, total), best.Sentence);
    }

    /// <summary>
    /// Both tests must pass: "plan rev2.dwg" counts, while "plan rev2.png" and "201.dwg" do not.
    /// </summary>
    public static bool IsRevisedDrawing(string name) =>
        DrawingTypes.Contains(Path.GetExtension(name)) &&
        Revision().IsMatch(Path.GetFileNameWithoutExtension(name));

    private static bool IsMachine(string from)
    {
        // Only the part before the first "@" is tested; an address without "@" is tested whole.
        var local = from.Split('@')[0].ToLowerInvariant();
        return local.Contains("noreply") || local.Contains("no-reply") ||
               local.Contains("donotreply") || local.Contains("mailer-daemon") ||
               local is "postmaster" or "notifications" or "notification" or "nieuwsbrief" or "newsletter";
    }

    private static IEnumerable<string> Sentences(string text) =>
        SentenceEnd().Split(text).Select(s => s.Trim()).Where(s => s.Length > 2);

    private static bool Has(string text, string[] phrases) =>
        phrases.Any(p => Pattern(p).IsMatch(text));

    private static string Remove(string text, string[] phrases) =>
        phrases.Aggregate(text, (current, p) => Pattern(p).Replace(current, " "));

    private static Regex Pattern(string phrase)
    {
        // The cache dictionary is not thread safe, so one lock guards both lookup and insert.
        lock (Patterns)
        {
            if (!Patterns.TryGetValue(phrase, out var rx))
            {
                // Lookarounds on letters and digits keep whole words only, so "extra" does not
                // match inside "extraatje"; escaped spaces become \s+ so phrases survive line
                // breaks.
                rx = new Regex($@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(phrase).Replace(@"\ ", @"\s+")}(?![\p{{L}}\p{{N}}])",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                Patterns[phrase] = rx;
            }
            return rx;
        }
    }

    private static readonly string[] Extra =
    [
        "ook nog", "toch nog", "toch ook", "graag ook", "erbij", "er ook bij", "extra",
        "aanvullend", "aanvulling", "uitbreiden", "uitbreiding", "meenemen", "bijkomend",
        "nog een",
        "as well", "also add", "in addition", "additional", "extra", "extend", "extension",
        "one more", "include also", "also include",
        "zusätzlich", "zusätzliche", "zusätzlichen", "auch noch", "noch ein", "noch eine",
        "erweitern", "erweiterung", "ergänzen", "ergänzung", "mit aufnehmen",
        "en plus", "supplémentaire", "supplémentaires", "aussi ajouter", "également",
        "ajouter", "rajouter", "étendre", "extension",
    ];

    private static readonly string[] Change =
    [
        "aanpassen", "aanpassing", "wijzigen", "wijziging", "veranderen", "verandering", "in plaats van",
        "toch anders", "nieuwe versie", "revisie", "verplaatsen", "anders uitvoeren",
        "change", "changes", "modify", "modification", "adjust", "adjustment", "instead of",
        "new version", "revision", "revised", "move the",
        "ändern", "änderung", "änderungen", "anpassen", "anpassung", "statt", "anstatt",
        "neue version", "revision", "verschieben",
        "modifier", "modification", "changer", "changement", "au lieu de", "nouvelle version",
        "révision", "déplacer",
    ];

    // Words that make a sentence a request.
    private static readonly string[] Request =
    [
        "graag", "zou", "zouden", "kun", "kunt", "kunnen", "wil", "willen", "mogelijk", "verzoek",
        "please", "could", "can you", "would", "will you", "request", "possible",
        "bitte", "könnten", "können", "könnt", "würden", "möglich",
        "pourriez", "pouvez", "pourrait", "merci de", "possible", "svp", "s'il vous plaît",
    ];

    private static readonly string[] Against =
    [
        "factuur", "betaling", "betaald", "herinnering", "aanmaning", "bedankt", "dank je", "dank u",
        "akkoord met de offerte", "offerte akkoord", "opdracht verstrekt",
        "invoice", "payment", "paid", "reminder", "thank you", "thanks", "quote approved",
        "rechnung", "zahlung", "bezahlt", "erinnerung", "mahnung", "danke", "vielen dank",
        "facture", "paiement", "payé", "rappel", "merci beaucoup",
    ];

    private static readonly string[] NotExtra =
    [
        "extra informatie", "extra info", "extra kosten", "extra vraag", "extra uitleg",
        "extra information", "extra cost", "extra costs", "extra question",
        "zusätzliche informationen", "zusätzliche kosten",
        "informations supplémentaires", "frais supplémentaires",
    ];

    private static readonly string[] Bulk = ["unsubscribe", "afmelden", "uitschrijven", "abmelden", "désabonner", "se désinscrire", "nieuwsbrief", "newsletter"];

    // .png and .jpg are the pictures, not the drawing.
    private static readonly HashSet<string> DrawingTypes = new(StringComparer.OrdinalIgnoreCase)
    { ".pdf", ".dwg", ".dxf", ".skp", ".ifc", ".rvt" };

    private static readonly Dictionary<string, Regex> Patterns = new();

    [GeneratedRegex(@"(?<=[.!?])\s+|\n+")]
    private static partial Regex SentenceEnd();

    // Matches revision marks (Revision A002.dwg, Rev.1, v3, v12) but spares number codes (201.dwg, A1.dwg)
    // and words that hold "rev" (preview, review).
    [GeneratedRegex(@"(?i)(rev(isie|ision|[\s._-]+[a-z0-9]|[a-z0-9](?![a-z]))|(^|[\s._-])v(1\d|[2-9])\d*($|[\s._-])|[\s_-][B-Z]$|[\s_-][B-Z][\s_-])")]
    private static partial Regex Revision();
}
