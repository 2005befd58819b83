using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Agent.Core;

/// <summary>Reading the arguments given to the program (the --koppel flag) and turning an enrolment
/// into the message telling how it went.</summary>
public sealed record EnrollOutcome(int ExitCode, string Text)
{
    /// <summary>
    /// These values are the process exit codes the enrolment command returns.
    /// </summary>
    public const int Ok = 0, Failed = 1, UnknownCode = 2, Unreachable = 3, NoSeats = 4, TooMany = 5, BadUrl = 6;
    /// <summary>The exit code for invalid arguments.</summary>
    public const int Usage = 64;
    /// <summary>The server enrolment uses when --koppel gives no server of its own.</summary>
    public const string DefaultServerUrl = "https://app.timeregistration.example/";

    /// <summary>
    /// Strings.EnrollCommandDone receives the tenant as {0} and the user as {1}.
    /// </summary>
    public static EnrollOutcome Success(string tenant, string user) =>
        new(Ok, string.Format(Strings.EnrollCommandDone, tenant, user));

    /// <summary>How a failed enrolment is to be reported.</summary>
    public static EnrollOutcome From(Exception e) => e switch
    {
        // A malformed address reports its own message; any other failure to reach the server
        // counts as unreachable
        FormatException => new EnrollOutcome(BadUrl, e.Message),
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => new EnrollOutcome(UnknownCode, Strings.EnrollUnknownCode),
        HttpRequestException { StatusCode: HttpStatusCode.Conflict } => new EnrollOutcome(NoSeats, Strings.EnrollNoSeats),
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => new EnrollOutcome(TooMany, Strings.EnrollTooMany),
        HttpRequestException or TaskCanceledException => new EnrollOutcome(Unreachable, Strings.EnrollUnreachable),
        _ => new EnrollOutcome(Failed, Strings.EnrollFailed),
    };

    /// <summary>The server address and the code given with --koppel, or the default server when only
    /// the code is given.</summary>
    public static (string Server, string Code)? ParseArgs(IReadOnlyList<string> args) => args switch
    {
        ["--koppel", var code] => (DefaultServerUrl, code),
        ["--koppel", var server, var code] => (server, code),
        _ => null,
    };
}
