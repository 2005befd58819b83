/*
 * Reads a user's own IMAP inbox without changing it and turns recent messages into `MailMessage`
 * values, with a sign-in check for the settings page. Each public call opens its own connection
 * through `Connect`, which picks TLS from the port unless `Security` overrides it, then signs in.
 * `ReceivedSince` narrows by date on the server, fetches summaries, filters and orders them by
 * exact time, reads one text body per message and passes the pieces to `ImapMessages.ToMail`.
 * Mail-related failures are caught, worded into `LastError` and reported as null, and every
 * success clears `LastError`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Agent.Core
{
    /// <summary>
    /// Mail over IMAP, for users who bring their own mailbox (<see cref="ImapAccount"/> in the profile).
    /// Read-only by design: the inbox is opened read-only and nothing is sent.
    /// </summary>
    public sealed class ImapMail : IMailSource
    {
        public ImapMail(ImapAccount account)
        {
            _account = account;
            LastError = "";
        }

        public string OwnAddress => _account.Address;

        /// <summary>Overrides the TLS choice that otherwise follows from the port.</summary>
        public SecureSocketOptions? Security { get; init; }

        /// <summary>Why the last call failed, in words fit for the settings page, empty on success.</summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Returns messages received at or after `since`, oldest first and at most `max` of them,
        /// or null on a caught mail error. A `max` of zero yields an empty list after the server
        /// work is done.
        /// </summary>
        public IReadOnlyList<MailMessage>? ReceivedSince(DateTimeOffset since, int max)
        {
            try
            {
                using var client = Connect();
                var inbox = client.Inbox;
                inbox.Open(FolderAccess.ReadOnly);

                // Server-side narrowing by date, a day early; the exact time is checked below.
                var uids = inbox.Search(SearchQuery.DeliveredAfter(since.LocalDateTime.Date.AddDays(-1)));
                // An empty UID set skips the fetch round-trip entirely, so the result is an empty
                // list rather than a server call.
                var summaries = uids.Count == 0
                    ? System.Array.Empty<IMessageSummary>()
                    : inbox.Fetch(uids, Items);

                var received = new List<MailMessage>();
                // The server's arrival time is used when present and the header date otherwise.
                // Filtering happens before ordering, and `Take` comes last, so the oldest matches
                // are kept: with 50 matches and `max` 10, the 10 earliest are returned.
                foreach (var summary in summaries.Where(s => (s.InternalDate ?? s.Date) >= since)
                                                 .OrderBy(s => s.InternalDate ?? s.Date).Take(max))
                {
                    var text = Text(inbox, summary, summary.TextBody);
                    // The HTML part is fetched only when the plain text came back empty, so a
                    // message with both parts costs one body download.
                    var html = text.Length == 0 ? Text(inbox, summary, summary.HtmlBody) : "";

                    received.Add(ImapMessages.ToMail(
                        summary.Headers,
                        summary.Envelope?.From?.Mailboxes.FirstOrDefault()?.Address ?? "",
                        summary.Envelope?.Subject ?? "",
                        text,
                        html,
                        summary.Attachments.Select(a => a.FileName ?? "")
                                           .Where(n => n.Length > 0),
                        summary.InternalDate ?? summary.Date,
                        // No Message-ID → the server's UID coordinates stand in.
                        $"{inbox.UidValidity}:{summary.UniqueId.Id}"));
                }

                // Quitting is done only on the success path; on an exception the `using` still
                // disposes the client.
                client.Disconnect(quit: true);
                LastError = "";
                return received;
            }
            catch (Exception e) when (IsMailError(e))
            {
                LastError = Describe(e);
                return null;
            }
        }

        /// <summary>Signs in, opens the inbox and counts it; used to check the typed values.</summary>
        public int? Test()
        {
            try
            {
                using var client = Connect();
                client.Inbox.Open(FolderAccess.ReadOnly);
                var count = client.Inbox.Count;
                client.Disconnect(quit: true);
                LastError = "";
                return count;
            }
            catch (Exception e) when (IsMailError(e))
            {
                LastError = Describe(e);
                return null;
            }
        }

        private ImapClient Connect()
        {
            var client = new ImapClient
            {
                Timeout = (int)Timeout.TotalMilliseconds,
            };
            try
            {
                client.Connect(
                    _account.Host.Trim(),
                    _account.Port,
                    Security ?? (_account.Port == ImapAccount.SslPort ? SecureSocketOptions.SslOnConnect
                                                      : SecureSocketOptions.StartTls));
                client.Authenticate(
                    _account.User.Trim().Length > 0 ? _account.User.Trim() : _account.Address.Trim(),
                    _account.Password);
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads one text body, cut to <see cref="MaxBodyRead"/> characters.
        /// </summary>
        private static string Text(IMailFolder folder, IMessageSummary summary, BodyPartText? part)
        {
            if (part == null)
                return "";

            var content = folder.GetBodyPart(summary.UniqueId, part) as TextPart;
            var text = content?.Text ?? "";

            // A 25,000-character body is cut to its first 20,000 characters; shorter ones pass
            // whole.
            return text.Length <= MaxBodyRead ? text : text.Substring(0, MaxBodyRead);
        }

        /// <summary>
        /// Only these exception kinds are caught by the public methods and turned into `LastError`;
        /// any other kind propagates to the caller.
        /// </summary>
        private static bool IsMailError(Exception e) =>
            e is MailKit.Security.AuthenticationException
            || e is ImapCommandException
            || e is ImapProtocolException
            || e is IOException
            || e is SocketException
            || e is SslHandshakeException
            || e is ServiceNotConnectedException
            || e is ServiceNotAuthenticatedException
            || e is OperationCanceledException
            || e is TimeoutException;

        /// <summary>
        /// An `IOException` counts as a server error only when it wraps a `SocketException`. Other
        /// I/O failures, and any other caught kind, fall through to the generic message naming the
        /// exception type.
        /// </summary>
        private static string Describe(Exception e) => e switch
        {
            MailKit.Security.AuthenticationException => Strings.ImapErrorLogin,
            SslHandshakeException => Strings.ImapErrorSecure,
            SocketException or TimeoutException or OperationCanceledException => Strings.ImapErrorServer,
            IOException when e.InnerException is SocketException => Strings.ImapErrorServer,
            _ => Strings.ImapErrorOther(e.GetType().Name),
        };

        private ImapAccount _account;

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private const MessageSummaryItems Items =
            MessageSummaryItems.UniqueId | MessageSummaryItems.Headers | MessageSummaryItems.InternalDate |
            MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure;
        /// <summary>Longest body text handed on; longer ones are cut.</summary>
        private const int MaxBodyRead = 20_000;
    }
}
