using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class LocalizationTests
{
    private static readonly string[] Codes = ["zh-CN", "zh-TW", "es", "pt-BR", "de", "fr", "ja", "ko", "ru"];

    [Fact]
    public void EveryLanguageTranslatesEveryShownText()
    {
        var texts = ShownTexts();
        Assert.True(texts.Count > 500);
        var service = LocalizationService.Current;
        try
        {
            foreach (string code in Codes)
            {
                service.SetLanguage(code);
                Assert.True(service.HasCompleteCatalog(code, out var missing), $"{code} lacks: {string.Join(" | ", missing.Take(10))}");
                var untranslated = texts.Where(text => !service.HasCatalogEntry(code, text)).ToList();
                Assert.True(untranslated.Count == 0, $"{code} lacks {untranslated.Count}: {string.Join(" | ", untranslated.Take(10))}");
            }
        }
        finally
        {
            service.SetLanguage("en");
        }
    }

    [Fact]
    public void ArgumentsFormatInTheChosenCulture()
    {
        var service = LocalizationService.Current;
        try
        {
            service.SetLanguage("de");
            string german = service.Text("Version {0}", 1.5);
            Assert.Contains("1,5", german);
            Assert.NotEqual("Version 1,5", service.Text("Completed {0} file(s)", 2));
            service.SetLanguage("en");
            Assert.Equal("Version 1.5", service.Text("Version {0}", 1.5));
        }
        finally
        {
            service.SetLanguage("en");
        }
    }

    /// <summary>
    /// The English texts the program shows: text attributes in the XAML files and the literals passed
    /// to T and Text in the code.
    /// </summary>
    private static HashSet<string> ShownTexts()
    {
        string directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "src", "FreeVideoConverter.csproj"))) directory = Path.GetDirectoryName(directory)!;
        var texts = new HashSet<string>(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(Path.Combine(directory, "src"), "*.*", SearchOption.AllDirectories))
        {
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") || file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")) continue;
            string source = File.ReadAllText(file);
            IEnumerable<string> found = file.EndsWith(".xaml", StringComparison.Ordinal)
                ? Regex.Matches(source, "\\b(?:Text|Content|Header|Title|ToolTip)=\"([^\"{][^\"]*)\"").Select(match => WebUtility.HtmlDecode(match.Groups[1].Value))
                : file.EndsWith(".cs", StringComparison.Ordinal)
                    ? Regex.Matches(source, "(?<![\\w$@])(?:T|Text)\\(\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Select(match => Regex.Unescape(match.Groups[1].Value))
                    : [];
            foreach (string text in found)
                if (text.Any(char.IsLetter) && text == text.Trim()) texts.Add(text);
        }
        return texts;
    }
}
