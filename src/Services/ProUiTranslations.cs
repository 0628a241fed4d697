/*
 * Adds translated UI strings for nine languages to a per-language dictionary. The translations
 * come from text rows of ten '¦'-separated fields: the English key, then one translation for each
 * entry of Codes, in the same order. Every translation must carry exactly the same format
 * placeholders as its key, or the merge throws before that row is stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace FreeVideoConverter.Services;

internal static partial class ProUiTranslations
{
    /// <summary>
    /// Position n here pairs with field n + 1 of a row, so this order must match the column order
    /// of every row.
    /// </summary>
    private static readonly string[] Codes = ["zh-CN", "zh-TW", "es", "pt-BR", "de", "fr", "ja", "ko", "ru"];

    public static void Merge(Dictionary<string, Dictionary<string, string>> translations)
    {
        // The row sets are joined into one text and split into lines; blank lines are dropped and
        // each line is trimmed.
        var rows = string.Join('\n', Rows, DetailRows, ValidationRows, EditorValidationRows, EncodingValidationRows, ConversionFailureRows, DiscFailureRows, MainWindowRows, CatalogRows, EncodingRows, EditorRows, WorkspaceRows)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string line in rows)
        {
            string[] fields = line.Split('¦');
            if (fields.Length != 10 || fields.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("Invalid PRO UI translation row.");
            var variables = Placeholders(fields[0]);
            for (int index = 0; index < Codes.Length; index++)
            {
                // The sorted placeholder lists are compared, so placeholder order may differ but
                // counts may not: "{0} of {1}" matches "{1} de {0}", while "{0}" does not match
                // "{0} {0}".
                if (!variables.SequenceEqual(Placeholders(fields[index + 1])))
                    throw new InvalidOperationException("PRO UI translation placeholders differ: " + fields[0]);
                // A literal backslash-n in a row becomes a real line break in both key and text. A
                // later row with the same key overwrites an earlier one. Each code must already be
                // a key of translations.
                translations[Codes[index]][fields[0].Replace("\\n", "\n", StringComparison.Ordinal)] = fields[index + 1].Replace("\\n", "\n", StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Matches .NET composite-format items such as {0}, {1,5} or {2:N0}.
    /// </summary>
    private static IEnumerable<string> Placeholders(string value) =>
        System.Text.RegularExpressions.Regex.Matches(value, @"\{\d+(?:,[^}:]+)?(?::[^}]+)?\}").Select(match => match.Value).OrderBy(a => a, StringComparer.Ordinal);
}
