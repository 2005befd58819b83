/*
 * Runs one mail scan round: it purges old seen-mail and suggestion records, picks a start time,
 * fetches up to MaxPerRound messages and walks the unseen ones in order of receipt. Each message
 * is matched to a budget project, scored as a change request and, above the threshold, stored as a
 * suggestion keyed by conversation. Every handled message is marked seen under a hashed id so
 * later rounds skip it. Returns the number of suggestions added, 0 without projects, or null when
 * the source fails.
 */
namespace Agent.Core;

public sealed class MailScanner(LocalStore store)
{
    private LocalStore _store = store;

    public const int FirstDays = 14;

    public const int MaxPerRound = 200;

    public const int SeenDays = 60;

    public const int SuggestionDays = 30;

    public int? Run(IMailSource source, ProjectMatcher matcher, DateTimeOffset now)
    {
        // The purge runs before the empty-project check, so seen-mail and suggestion records still
        // age out when no budget projects exist.
        var projects = _store.BudgetProjects();
        _store.ForgetMail(now.AddDays(-SeenDays), DateOnly.FromDateTime(now.AddDays(-SuggestionDays).DateTime));
        if (projects.Count == 0) return 0;
        // Starting an hour before the last checked point overlaps rounds; messages fetched twice
        // are skipped by the seen check.
        DateTimeOffset since = _store.MailCheckedUntil() is DateTimeOffset d ? d.AddHours(-1.0) : now.AddDays(-FirstDays);
        // The window never reaches further back than FirstDays, however old the stored point is.
        if (since < now.AddDays(-FirstDays)) since = now.AddDays(-FirstDays);
        var messages = source.ReceivedSince(since, MaxPerRound);
        // Returning here leaves the checked-until point unchanged, so the next round retries the
        // same window.
        if (messages == null) return null;
        var contacts = _store.MailContacts();
        int added = 0;
        foreach (MailMessage message in messages.OrderBy(static m => m.Received))
        {
            string id = Hash(message.Id);
            if (_store.MailSeen(id)) continue;
            // A message without a conversation gets an empty thread, which skips the settled check
            // and keys its suggestion by message id.
            string thread = message.ConversationId.Length > 0 ? Hash(message.ConversationId) : "";
            MailMatch? match = MailProjects.Match(message, matcher, projects, c => _store.ConversationProject(Hash(c)), contacts, source.OwnAddress);
            if (match is null)
            {
                _store.MarkMailSeen(id, thread, "", MailOutcome.NoProject, now);
                continue;
            }

            bool settled = thread.Length > 0 && _store.ConversationSettled(thread, match.ProjectNumber);
            // A settled thread is not scored but gets a score of 0.
            ChangeRequest change = settled ? new ChangeRequest(0, "") : ChangeRequestScore.Of(message);
            if (change.Score < ChangeRequestScore.Threshold) { _store.MarkMailSeen(id, thread, match.ProjectNumber, settled ? MailOutcome.Settled : MailOutcome.Low, now); continue; }
            string subject = MailText.CleanSubject(message.Subject);
            Project? found = matcher.Match(subject);
            // Strips the project number from the subject: "P123 - new door" with number P123
            // leaves "new door".
            string rest = found is null ? subject : System.Text.RegularExpressions.Regex.Replace(subject, System.Text.RegularExpressions.Regex.Escape(found.Number), "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim(' ', '-', ':', '–', '|');
            // A remainder under 4 characters falls back to the change sentence.
            string title = MailText.Clip(rest.Length >= 4 ? rest : change.Sentence, 80);
            if (_store.AddOrUpdateSuggestion(thread.Length > 0 ? thread : id, match.ProjectNumber, message.Received, message.From.Trim().ToLowerInvariant(), MailText.Clip(change.Sentence, 200), title, change.Score, DateOnly.FromDateTime(message.Received.LocalDateTime))) added++;
            _store.MarkMailSeen(id, thread, match.ProjectNumber, MailOutcome.Suggested, now);
        }

        // A full batch may leave messages behind, so the point only advances to the newest
        // received time; otherwise it moves to now.
        _store.SetMailCheckedUntil(messages.Count >= MaxPerRound ? messages.Max(static m => m.Received) : now);
        return added;
    }

    /// <summary>
    /// SHA-256 of a fixed prefix plus the value, kept as the first 32 hex characters in lower case.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("okloq-mail:" + value))).Substring(0, 32).ToLower(System.Globalization.CultureInfo.InvariantCulture);
}
