using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// Management of the agenda cloud accounts: sign in once in the browser,
/// after which the refresh token is kept and the agenda can be read.
/// </summary>
public sealed class CloudCalendarLinking(
    CloudCalendarLinks links, CloudCalendarAuth auth,
    Action<string> openBrowser, Action changed)
{
    private readonly CloudCalendarLinks links = links;
    private readonly CloudCalendarAuth auth = auth;
    private readonly Action<string> openBrowser = openBrowser;
    private readonly Action changed = changed;
    /// <summary>How long one sign-in into a cloud account may take before
    /// it is given up.</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The available cloud agenda accounts (Graph and
    /// Google).</summary>
    public IReadOnlyList<CloudCalendarKind> Kinds
    {
        get
        {
            var list = new List<CloudCalendarKind>();
            // Only kinds for which CloudCalendarApps.Available is true are offered.
            list.AddRange(Enum.GetValues<CloudCalendarKind>().Where(CloudCalendarApps.Available));
            return new System.Collections.ObjectModel.ReadOnlyCollection<CloudCalendarKind>(list);
        }
    }

    /// <summary>Is the account of <paramref name="kind"/> signed in.</summary>
    public bool IsLinked(CloudCalendarKind kind) => links.Has(kind);

    /// <summary>The menu name of <paramref name="kind"/> ("Microsoft 365",
    /// "Google").</summary>
    public static string Name(CloudCalendarKind kind) =>
        kind == CloudCalendarKind.Microsoft ? "Microsoft 365" : "Google";

    /// <summary>Start the sign-in of <paramref name="kind"/> in the
    /// browser: null when signed in, otherwise an error message (timeout,
    /// sign-in failed).</summary>
    public async System.Threading.Tasks.Task<string?> LinkAsync(CloudCalendarKind kind)
    {
        try
        {
            // The refresh token is saved and changed raised only after sign-in succeeds; a failure
            // leaves the stored link untouched.
            var refresh = await auth.SignInAsync(kind, openBrowser, SignInTimeout, CancellationToken.None);
            links.Save(kind, refresh);
            changed();
            return null;
        }
        catch (OperationCanceledException)
        {
            return Strings.CalendarSignInTimeout;
        }
        catch (Exception ex) when (
            ex is CloudCalendarException or HttpRequestException or JsonException
            or KeyNotFoundException or IOException or SocketException)
        {
            // A CloudCalendarException already carries a message meant for the user; other
            // failures get the general sign-in-failed text.
            return ex is CloudCalendarException ? ex.Message : Strings.CalendarSignInFailed;
        }
    }

    /// <summary>Sign out of the cloud agenda of <paramref name="kind"/>: the
    /// kept refresh token is removed.</summary>
    public void Unlink(CloudCalendarKind kind)
    {
        // Only the locally kept refresh token is removed here.
        links.Remove(kind);
        changed();
    }
}
