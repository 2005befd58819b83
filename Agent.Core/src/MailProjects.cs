using System.Collections.Generic;
using System.Linq;

namespace Agent.Core;

/// <summary>A received mail's project as the administration knows it: the budgeted Number and why
/// it was recognised.</summary>
public sealed record MailMatch(string ProjectNumber, MailMatchReason Reason);

/// <summary>
/// Each test returns at the first hit, so a number in the subject beats one in the body, which
/// beats the conversation, which beats the sender.
/// </summary>
public static class MailProjects
{
    /// <summary>The budgeted project a received mail belongs to, by numbers in the subject or body, by the
    /// conversation into which a project number fell, or by a sender tied to exactly one budgeted project;
    /// null when none applies (including when there are no budgeted projects or the mail is a colleague's).</summary>
    public static MailMatch Match(
        MailMessage mail, ProjectMatcher matcher, IReadOnlySet<string> budgetProjects,
        System.Func<string, string> conversationProject,
        IReadOnlyDictionary<string, IReadOnlyList<string>> contacts, string ownAddress)
    {
        // Without budgeted projects nothing can match; a colleague's mail is never assigned.
        if (budgetProjects.Count == 0 || IsColleague(mail.From, ownAddress)) return null;
        // A number the matcher finds that is not budgeted is passed over, and the next source is
        // tried.
        if (matcher.Match(mail.Subject) is { } bySubject && budgetProjects.Contains(bySubject.Number))
            return new MailMatch(bySubject.Number, MailMatchReason.Number);
        if (matcher.Match(mail.Body) is { } byBody && budgetProjects.Contains(byBody.Number))
            return new MailMatch(byBody.Number, MailMatchReason.Number);
        // An empty conversation id is never looked up.
        if (mail.ConversationId.Length > 0
            && conversationProject(mail.ConversationId) is { } byConversation && budgetProjects.Contains(byConversation))
            return new MailMatch(byConversation, MailMatchReason.Conversation);
        // A sender applies only when exactly one budgeted project is tied to them; a person working on
        // several projects is a lead, not evidence.
        if (contacts.TryGetValue(mail.From.Trim().ToLowerInvariant(), out var senderProjects))
        {
            var budgeted = senderProjects.Where(budgetProjects.Contains).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            if (budgeted.Count == 1) return new MailMatch(budgeted[0], MailMatchReason.Sender);
        }
        return null;
    }

    // Mail from the user's own address, or from their own domain unless it is a public mail service,
    // counts as a colleague's.
    public static bool IsColleague(string from, string ownAddress)
    {
        var domain = Domain(from);
        var own = Domain(ownAddress);
        // An address with no domain is never a colleague's, even when it equals the user's own.
        if (domain.Length == 0) return false;
        if (string.Equals(from.Trim(), ownAddress.Trim(), System.StringComparison.OrdinalIgnoreCase)) return true;
        // On a public mail service the domain is shared by strangers, so there only the exact own
        // address counts.
        return own.Length > 0 && !PublicDomains.Contains(own)
            && string.Equals(domain, own, System.StringComparison.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> PublicDomains = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "live.nl",
        "hotmail.nl", "msn.com", "icloud.com", "me.com", "yahoo.com", "ziggo.nl", "kpnmail.nl",
        "planet.nl", "home.nl", "telenet.be", "gmx.de", "web.de", "orange.fr",
    };

    private static string Domain(string address)
    {
        // LastIndexOf takes the part after the final '@', so a quoted local part containing '@'
        // does not shift the domain.
        var at = address.LastIndexOf('@');
        return at < 0 ? "" : address[(at + 1)..].Trim();
    }
}
