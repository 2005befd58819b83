/*
 * Guesses an IMAP server from an email address alone. It takes the domain after the last `@`,
 * lowercases it, and looks for an exact match in a table of known providers, where the first
 * listed match wins. Any domain not in the table gets `imap.<domain>` on the SSL port.
 */
using System;

namespace Agent.Core
{
    /// <summary>
    /// A mailbox's server, guessed from the address alone.
    /// </summary>
    public static class ImapProviders
    {
        /// <summary>Known providers, by the domain they serve → the server guess.</summary>
        private static readonly (string[] Domains, ImapGuess Guess)[] Known =
        {
            (new[] { "gmail.com", "googlemail.com" }, new ImapGuess("imap.gmail.com", ImapAccount.SslPort, true, false)),
            (new[] { "icloud.com", "me.com", "mac.com" }, new ImapGuess("imap.mail.me.com", ImapAccount.SslPort, true, false)),
            (new[] { "yahoo.com", "yahoo.nl", "ymail.com" }, new ImapGuess("imap.mail.yahoo.com", ImapAccount.SslPort, true, false)),

            (new[] { "kpnmail.nl", "planet.nl", "home.nl", "hetnet.nl", "kpnplanet.nl" }, new ImapGuess("imap.kpnmail.nl", ImapAccount.SslPort, false, false)),
            (new[] { "ziggo.nl", "upcmail.nl", "casema.nl", "chello.nl", "quicknet.nl" }, new ImapGuess("imap.ziggo.nl", ImapAccount.SslPort, false, false)),
            (new[] { "xs4all.nl" }, new ImapGuess("imap.xs4all.nl", ImapAccount.SslPort, false, false)),
            (new[] { "gmx.de", "gmx.net", "gmx.com" }, new ImapGuess("imap.gmx.net", ImapAccount.SslPort, false, false)),
            (new[] { "web.de" }, new ImapGuess("imap.web.de", ImapAccount.SslPort, false, false)),
            (new[] { "orange.fr" }, new ImapGuess("imap.orange.fr", ImapAccount.SslPort, false, false)),

            (new[] { "outlook.com", "hotmail.com", "hotmail.nl", "live.com", "live.nl", "msn.com" }, new ImapGuess("outlook.office365.com", ImapAccount.SslPort, false, true)),
        };

        /// <summary>Where the mail lives for any address. Unknown domains are guessed as imap.&lt;domain&gt;,
        /// which most hosts use.</summary>
        public static ImapGuess? Guess(string address)
        {
            var trimmed = address.Trim();
            var at = trimmed.LastIndexOf('@');
            if (at < 1 || at == trimmed.Length - 1)
                return null;

            var domain = trimmed[(at + 1)..].ToLowerInvariant();
            foreach (var (domains, guess) in Known)
                if (Array.Exists(domains, d => d == domain))
                    return guess;

            return new ImapGuess("imap." + domain, ImapAccount.SslPort, false, false);
        }
    }
}
