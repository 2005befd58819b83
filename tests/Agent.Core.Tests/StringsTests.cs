using System.Collections;
using System.Globalization;
using System.Reflection;
using Xunit;

namespace Agent.Core.Tests;

public class StringsTests
{
    static readonly PropertyInfo[] Texts = typeof(Strings)
        .GetProperties(BindingFlags.Public | BindingFlags.Static)
        .Where(p => p.PropertyType == typeof(string)).ToArray();

    // The Format… members: every public static method whose parameters are all objects.
    static readonly MethodInfo[] Formats = typeof(Strings)
        .GetMethods(BindingFlags.Public | BindingFlags.Static)
        .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length > 0
                    && m.GetParameters().All(p => p.ParameterType == typeof(object)))
        .ToArray();

    static readonly string[] DateKeys =
    [
        "FormatDayLong", "FormatDayMonth", "FormatDayMonthYear", "FormatWeekdayDayMonth",
        "FormatDayOnly", "FormatMonthYear", "FormatWeekdayShort", "FormatWeekdayDayMonthLong",
    ];

    [Theory]
    [InlineData("en", "Quit")]
    [InlineData("nl", "Afsluiten")]
    [InlineData("de", "Beenden")]
    [InlineData("fr", "Quitter")]
    public void EveryLanguageHasEveryTextWithItsPlaceholdersAndDatePatterns(string language, string quit)
    {
        var (ui, culture) = (CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture);
        var (defaultUi, defaultCulture) = (CultureInfo.DefaultThreadCurrentUICulture, CultureInfo.DefaultThreadCurrentCulture);
        try
        {
            Assert.Equal(language, AppLanguage.Apply(language));
            // Apply also sets the process defaults; put those back at once so that tests running
            // in parallel on other threads keep their culture. This thread keeps the language.
            (CultureInfo.DefaultThreadCurrentUICulture, CultureInfo.DefaultThreadCurrentCulture) = (defaultUi, defaultCulture);

            // A known key gives this language's text.
            Assert.Equal(quit, Strings.MenuQuit);

            // The table holds exactly the keys that Strings reads.
            var table = Strings.Resources.GetResourceSet(
                language == "en" ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(language), true, false);
            Assert.NotNull(table);
            var rows = table!.Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string?)e.Value);
            Assert.Equal(Texts.Select(p => p.Name).Concat(Formats.Select(m => m.Name)).Order().ToList(),
                rows.Keys.Order().ToList());

            // Every text is found: a missing row would give back its own key, so a text equal to
            // its key ("Total") must be this table's own row.
            foreach (var p in Texts)
            {
                var text = (string)p.GetValue(null)!;
                Assert.True(text != p.Name || rows[p.Name] == text, $"{language} {p.Name} missing");
            }

            // Every Format… member formats, and uses each argument it is given.
            foreach (var m in Formats)
            {
                var args = m.GetParameters().Select(p => (object)$"«{p.Position}»").ToArray();
                string text;
                try { text = (string)m.Invoke(null, args)!; }
                catch (TargetInvocationException e) when (e.InnerException is FormatException)
                { throw new Xunit.Sdk.XunitException($"{language} {m.Name}: {e.InnerException.Message}"); }
                Assert.NotEqual(m.Name, text);
                foreach (var a in args)
                    Assert.True(text.Contains((string)a), $"{language} {m.Name} leaves out {a}: {text}");
            }

            // EnrollCommandDone is read as a text and formatted with the tenant and the user.
            var enrolled = string.Format(Strings.EnrollCommandDone, "«tenant»", "«user»");
            Assert.Contains("«tenant»", enrolled);
            Assert.Contains("«user»", enrolled);

            // Every date key is a date pattern.
            var day = new DateTime(2025, 3, 9, 14, 30, 0);
            foreach (var key in DateKeys)
            {
                var pattern = Strings.Get(key);
                Assert.NotEqual(key, pattern);
                var shown = day.ToString(pattern, CultureInfo.CurrentCulture);
                Assert.False(string.IsNullOrWhiteSpace(shown), $"{language} {key}");
                Assert.DoesNotContain(key, shown);
            }
        }
        finally
        {
            (CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture) = (ui, culture);
            (CultureInfo.DefaultThreadCurrentUICulture, CultureInfo.DefaultThreadCurrentCulture) = (defaultUi, defaultCulture);
        }
    }
}
