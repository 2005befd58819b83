using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace Agent.Core.Tests;

public class MailTests
{
    [Fact]
    public void ScansAnImapMailboxIntoOneSuggestionPerThread()
    {
        using var temp = new TestStore();
        using var server = new Dovecot();
        temp.Store.SetBudgetProjects(["P1001"]);
        var matcher = new ProjectMatcher(NumberPattern.FromExamples(["P1001"]), [new Project("P1001", "Bakker")]);
        var source = new ImapMail(new ImapAccount("test@example.org", "127.0.0.1", server.Port, "test@example.org", "secret")) { Security = SecureSocketOptions.None };
        var scanner = new MailScanner(temp.Store);
        var now = DateTimeOffset.Now;
        server.Deliver("1", now.AddMinutes(-30), """
            From: Jan <jan@bakker.nl>
            To: test@example.org
            Subject: P1001 extra kozijn
            Message-ID: <m1@bakker.nl>
            Content-Type: text/plain; charset=utf-8

            Kunnen jullie in plaats van het raam een extra kozijn tekenen?
            """);

        Assert.Equal((1, ""), (scanner.Run(source, matcher, now), source.LastError));
        Assert.Equal("P1001", Assert.Single(temp.Store.OpenSuggestions(DateOnly.FromDateTime(now.Date))).ProjectNumber);

        Assert.Equal(0, scanner.Run(source, matcher, now));

        // The reply names no project itself; only its thread ties it to P1001.
        server.Deliver("2", now.AddMinutes(-10), """
            From: jan@bakker.nl
            To: test@example.org
            Subject: Re: extra kozijn
            Message-ID: <m2@bakker.nl>
            In-Reply-To: <m1@bakker.nl>
            References: <m1@bakker.nl>
            Content-Type: text/html; charset=utf-8

            <div>Graag ook de deur aanpassen, kan dat?</div>
            <div class="gmail_quote">Jan schreef: Kunnen jullie voor P1001 een extra kozijn tekenen?</div>
            """);
        Assert.Equal(0, scanner.Run(source, matcher, now));
        var suggestion = Assert.Single(temp.Store.OpenSuggestions(DateOnly.FromDateTime(now.Date)));
        Assert.Contains("deur", suggestion.Quote);
        Assert.Equal(now.AddMinutes(-10).ToUnixTimeSeconds(), suggestion.Received.ToUnixTimeSeconds());
    }

    [Fact]
    public void ToMailThreadsByTheFirstReferenceAndTakesOnlyTheNewPartOfHtml()
    {
        var at = DateTimeOffset.Now;
        var plain = new HeaderList { { "Message-ID", "<m3@bakker.nl>" }, { "In-Reply-To", "<m2@bakker.nl>" }, { "References", "<m1@bakker.nl> <m2@bakker.nl>" } };
        var mail = ImapMessages.ToMail(plain, "jan@bakker.nl", "Re: kozijn", "Nog een raam erbij?", "", [], at, "7:1");
        Assert.Equal(("m3@bakker.nl", "m1@bakker.nl", "Nog een raam erbij?", false), (mail.Id, mail.ConversationId, mail.Body, mail.AutoReply));

        // No Message-ID: the server's coordinates stand in, and In-Reply-To gives the thread.
        var html = ImapMessages.ToMail(new HeaderList { { "In-Reply-To", "<m1@bakker.nl>" }, { "Auto-Submitted", "auto-replied" } }, "jan@bakker.nl", "Re: kozijn", "",
            """
            <html><head><style>p { color: red }</style></head><body><p>De deur &amp; het raam</p><p>graag</p>
            <blockquote>Op dinsdag schreef u: P1001 extra kozijn</blockquote></body></html>
            """, [], at, "7:2");
        Assert.Equal(("7:2", "m1@bakker.nl", "De deur & het raam\ngraag", true), (html.Id, html.ConversationId, html.Body, html.AutoReply));
    }

    /// <summary>A dovecot IMAP server on loopback, started by imap/dovecot.sh in a temporary folder and stopped on dispose.</summary>
    sealed class Dovecot : IDisposable
    {
        readonly string _script;
        readonly string _folder = Directory.CreateTempSubdirectory("agent-imap-").FullName;

        public int Port { get; }

        public Dovecot([CallerFilePath] string source = "")
        {
            _script = Path.Combine(Path.GetDirectoryName(source)!, "imap", "dovecot.sh");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Script(Port.ToString());
        }

        /// <summary>Drops a message in the mailbox; dovecot takes the file's time as its arrival.</summary>
        public void Deliver(string name, DateTimeOffset at, string mime)
        {
            var path = Path.Combine(_folder, "home", "Maildir", "new", name);
            File.WriteAllText(path, mime.ReplaceLineEndings("\r\n"));
            File.SetLastWriteTimeUtc(path, at.UtcDateTime);
        }

        public void Dispose()
        {
            Script("stop");
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        void Script(string argument)
        {
            using var process = Process.Start(new ProcessStartInfo("bash", [_script, _folder, argument]) { RedirectStandardError = true })!;
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(error);
        }
    }
}
