using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace Agent.Core
{
    /// <summary>Turns the pieces an IMAP server hands back into the mail shape the rest of the app holds.</summary>
    public static partial class ImapMessages
    {
        /// <param name="headers">The message's headers; null is read as empty.</param>
        public static MailMessage ToMail(
            HeaderList? headers, string from, string subject, string text, string html,
            IEnumerable<string> attachments, DateTimeOffset received, string fallbackId)
        {
            // A null header list is replaced by an empty one, so each lookup below yields null and
            // every id is empty.
            headers ??= new HeaderList();

            var messageId = Clean(headers[HeaderId.MessageId]);
            var references = (headers[HeaderId.References] ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The thread key is the first References entry (the thread root), else In-Reply-To,
            // else the message's own id. E.g. References "<a@x> <b@x>" gives "a@x".
            var conversation = references.Length > 0
                ? Clean(references[0])
                : Clean(headers[HeaderId.InReplyTo]) is { Length: > 0 } reply ? reply : messageId;

            var body = text.Length > 0 ? text : FromHtml(html);

            return new MailMessage(
                messageId.Length > 0 ? messageId : fallbackId,
                conversation,
                received,
                from,
                subject,
                body,
                [.. attachments],
                IsAutomatic(headers));
        }

        /// <summary>Whether the mail is a bulk, list or auto-responder one, by the headers its own sender sets.</summary>
        public static bool IsAutomatic(HeaderList headers)
        {
            var submitted = headers["Auto-Submitted"];
            // Auto-Submitted with any value but "no" (e.g. "auto-replied") marks the mail
            // automatic; "no" explicitly means a person sent it.
            if (submitted != null && !submitted.Trim().Equals("no", StringComparison.OrdinalIgnoreCase))
                return true;

            // The mere presence of these headers counts, whatever their value.
            if (headers["X-Autoreply"] != null || headers["X-Autorespond"] != null
                || headers["List-Id"] != null || headers["List-Unsubscribe"] != null)
                return true;

            var precedence = headers["Precedence"]?.Trim().ToLowerInvariant();
            return precedence is "bulk" or "list" or "junk" or "auto_reply";
        }

        /// <summary>
        /// A plain-text rendition of an HTML body, free of any UI type.
        /// The quoted history and the style, script and head parts go first, then the markup.
        /// </summary>
        public static string FromHtml(string html)
        {
            if (html.Length == 0)
                return "";

            var quoted = QuoteStart().Match(html);
            // Everything from the first quote marker on is cut, so earlier mails in the thread do
            // not repeat in the body.
            if (quoted.Success)
                html = html[..quoted.Index];

            // Style, script and head blocks are removed whole, content included, before tag
            // stripping would leave their text behind.
            html = Hidden().Replace(html, " ");
            // Line-ending tags become newlines before the other tags are dropped, so paragraphs
            // stay apart.
            html = Breaks().Replace(html, "\n");
            html = Tags().Replace(html, "");
            // Entities are decoded only after the tags are gone, so an encoded "&lt;b&gt;" stays
            // as text and is not stripped as a tag.
            html = WebUtility.HtmlDecode(html);

            // Three or more line breaks, even with blanks between, shrink to one empty line.
            return BlankLines().Replace(html.Replace("\r\n", "\n"), "\n\n").Trim();
        }

        private static string Clean(string? value) => (value ?? "").Trim().Trim('<', '>');

        [GeneratedRegex(@"<blockquote|class=""?gmail_quote|id=""?(divRplyFwdMsg|appendonsend)|class=""?moz-cite-prefix", RegexOptions.IgnoreCase)]
        private static partial Regex QuoteStart();

        [GeneratedRegex(@"<(style|script|head)\b.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
        private static partial Regex Hidden();

        [GeneratedRegex(@"<\s*(br|/p|/div|/li|/tr|/h\d)\b[^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex Breaks();

        [GeneratedRegex(@"<[^>]+>")]
        private static partial Regex Tags();

        [GeneratedRegex(@"\n\s*\n\s*\n+")]
        private static partial Regex BlankLines();
    }
}
