using System.Net;

namespace Agent.Core;

/// <summary>
/// One exchange with the server: fetch and apply the policy, push the approved days that changed,
/// and propose the extra work accepted from mail.
/// </summary>
public sealed class SyncEngine(ServiceClient client, LocalStore store)
{
    public async Task<SyncResult> RunAsync(Enrollment enrollment, AgentSettings settings, DateTimeOffset now)
    {
        var policy = await client.PolicyAsync(enrollment.PolicyVersion, store.CentralProjectsVersion());

        enrollment = enrollment with
        {
            Licensed = policy.Licensed,
            Admin = policy.Admin,
            TrialUntil = policy.TrialUntil,
            UpdateChannel = policy.UpdateChannel ?? enrollment.UpdateChannel,
            PolicyVersion = policy.Version,
            LastContact = now,
        };
        // An empty text means the managed settings have not changed since the version sent.
        if (!string.IsNullOrEmpty(policy.SettingsJson))
            settings = AgentSettings.FromJson(policy.SettingsJson);
        if (policy.LockedDays is { } locked) store.LockDays(locked);
        if (policy.Budgets is { } budgets) store.SetBudgets(budgets);
        if (policy.BudgetProjects is { } budgetProjects) store.SetBudgetProjects(budgetProjects);
        if (policy.ExtraWorkOrders is { } orders) store.SetExtraWorkOrders(orders);
        if (policy.Wbso is { } wbso) store.SetWbsoProjects(wbso);
        if (policy.Projects is { } projects)
            store.SetCentralProjects(policy.ProjectsVersion ?? 0, projects);

        int pushed = 0;
        List<DateOnly> lockedNow = [], failed = [];
        foreach (var (day, stamp) in store.PendingDays())
        {
            var entries = DayPlan.Place(store.Approved(day, day), settings)
                .Select(p => new DayEntry(p.Entry.ProjectNumber, p.Entry.ProjectName, p.Entry.Activity,
                    p.Entry.Minutes, p.Entry.Description, p.Start, p.Entry.Extra, p.Entry.Development,
                    p.Entry.TestedWith, p.Entry.Wbso, p.Entry.WbsoMinutes, p.Entry.WbsoDoubtMinutes))
                .ToList();
            try
            {
                await client.UploadDayAsync(day, new DayUpload(DateTimeOffset.FromUnixTimeMilliseconds(stamp), entries));
                store.MarkPushed(day, stamp);
                pushed++;
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
            {
                // 409: the day is already in the company's package. The change can never go, so
                // it is marked as pushed and not offered again.
                store.LockDays([day]);
                store.MarkPushed(day, stamp);
                lockedNow.Add(day);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                failed.Add(day);
            }
        }

        // Direct acceptances already count as orders here (ExtraWorkOrders); the others are
        // proposed, and stay accepted until the server has taken the proposal.
        foreach (var s in store.AcceptedSuggestions().Where(s => !s.Direct))
        {
            try
            {
                var result = await client.ProposeExtraWorkAsync(new ExtraWorkProposal(
                    s.ProjectNumber, s.From, null, s.Activity, s.Description, ExtraWorkProposalSources.Mail));
                if (result.Proposed) store.MarkSuggestion(s.Id, MailSuggestionState.Sent);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // The server is not answering; the rest go on the next sync.
                break;
            }
        }

        return new SyncResult(enrollment, settings, pushed, lockedNow, failed, policy.Projects is not null);
    }
}
