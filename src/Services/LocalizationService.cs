/*
 * Translates English UI text into one of the supported languages and pushes the results into WPF
 * element trees. The constructor builds one English-to-translation dictionary per non-English
 * language from row-formatted catalog strings, and records every English text that any catalog
 * covers. SetLanguage updates the shared language code and culture, and then raises
 * LanguageChanged. Text looks up the current language, falls back to the English input, and
 * formats any arguments. Apply walks logical and visual trees, storing each English source text in
 * a key attached property, so later passes can translate again from that key instead of from the
 * displayed text. AuditUntranslated walks the trees in the same way.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

using static FreeVideoConverter.Services.LocalizationService.AttachedProperties;

namespace FreeVideoConverter.Services;

public sealed partial class LocalizationService
{
    /// <summary>
    /// The constructor is private, so every caller shares this one instance, its catalogs and its
    /// current language.
    /// </summary>
    public static LocalizationService Current { get; } = new();

    /// <summary>
    /// Each entry holds a code, a native display name and a culture name. NormalizeCode and
    /// SetLanguage accept only codes from this list, and "en" has no entry in _translations, so
    /// English text is returned as written.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("en", "English", "en-US"),
        new("zh-CN", "简体中文", "zh-CN"),
        new("zh-TW", "繁體中文", "zh-TW"),
        new("es", "Español", "es-ES"),
        new("pt-BR", "Português (Brasil)", "pt-BR"),
        new("de", "Deutsch", "de-DE"),
        new("fr", "Français", "fr-FR"),
        new("ja", "日本語", "ja-JP"),
        new("ko", "한국어", "ko-KR"),
        new("ru", "Русский", "ru-RU")
    ];

    /// <summary>
    /// Raised only after LanguageCode, Culture and both thread UI cultures are updated, so handlers
    /// read the new language. Nothing here translates elements again; a handler has to call Apply
    /// for that.
    /// </summary>
    public event EventHandler? LanguageChanged;
    public string LanguageCode { get; private set; } = "en";
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Apply then skips TextBlock.Text on this element, so runtime data such as a file name is left
    /// alone even when it matches a known English text.
    /// </summary>
    public static void MarkLiveText(TextBlock target) => target.SetValue(LiveTextProperty, true);

    /// <summary>
    /// The attached properties live in their own class, so that Text, PresetName and SetLanguage run
    /// without loading WPF.
    /// </summary>
    internal static class AttachedProperties
    {
        internal static readonly DependencyProperty LiveTextProperty =
            DependencyProperty.RegisterAttached("LiveText", typeof(bool), typeof(LocalizationService), new PropertyMetadata(false));
        /// <summary>
        /// SetLocalizedContent stores the format arguments here so that ApplyProperty can format
        /// the content again with the same values after a language change.
        /// </summary>
        internal static readonly DependencyProperty ContentArgumentsProperty =
            DependencyProperty.RegisterAttached("ContentArguments", typeof(object[]), typeof(LocalizationService));
        internal static readonly DependencyProperty ToolTipArgumentsProperty =
            DependencyProperty.RegisterAttached("ToolTipArguments", typeof(object[]), typeof(LocalizationService));
        /// <summary>
        /// Each key property holds the English source text of one target property. Once the key is
        /// set, Apply translates from it rather than from the displayed value, which is no longer
        /// English after the first pass.
        /// </summary>
        internal static readonly DependencyProperty TitleKeyProperty = DependencyProperty.RegisterAttached("TitleKey", typeof(string), typeof(LocalizationService));
        internal static readonly DependencyProperty TextKeyProperty = DependencyProperty.RegisterAttached("TextKey", typeof(string), typeof(LocalizationService));
        internal static readonly DependencyProperty ContentKeyProperty = DependencyProperty.RegisterAttached("ContentKey", typeof(string), typeof(LocalizationService));
        internal static readonly DependencyProperty HeaderKeyProperty = DependencyProperty.RegisterAttached("HeaderKey", typeof(string), typeof(LocalizationService));
        internal static readonly DependencyProperty ToolTipKeyProperty = DependencyProperty.RegisterAttached("ToolTipKey", typeof(string), typeof(LocalizationService));
        internal static readonly DependencyProperty AutomationKeyProperty = DependencyProperty.RegisterAttached("AutomationKey", typeof(string), typeof(LocalizationService));
        internal static readonly DependencyProperty AutomationHelpKeyProperty = DependencyProperty.RegisterAttached("AutomationHelpKey", typeof(string), typeof(LocalizationService));
    }

    /// <summary>
    /// Order matters here. Parse first creates the maps for all nine languages. MergeCompactRows
    /// indexes those maps directly, and MergeFeatureRows skips codes that have no map. Indexer
    /// assignment lets later merges overwrite earlier entries for the same English text.
    /// _knownEnglishTexts is built last so that it reflects the final maps.
    /// </summary>
    private LocalizationService()
    {
        // Language codes compare without case, so "zh-cn" finds "zh-CN". The inner maps from Parse
        // compare English text ordinally.
        _translations = new(StringComparer.OrdinalIgnoreCase)
        {
            ["zh-CN"] = Parse(ZhCn),
            ["zh-TW"] = Parse(ZhTw),
            ["es"] = Parse(Es),
            ["pt-BR"] = Parse(PtBr),
            ["de"] = Parse(De),
            ["fr"] = Parse(Fr),
            ["ja"] = Parse(Ja),
            ["ko"] = Parse(Ko),
            ["ru"] = Parse(Ru)
        };
        MergeFeatureRows(_translations, CropRows);
        MergeFeatureRows(_translations, CropAspectRows);
        MergeFeatureRows(_translations, ReliabilityRows);
        MergeFeatureRows(_translations, AttributionRows);
        MergeFeatureRows(_translations, ProjectSafetyRows);
        MergeFeatureRows(_translations, AccessibilityRows);
        MergeCompactRows(_translations, TrackRows);
        MergeCompactRows(_translations, ProductivityRows);
        MergeCompactRows(_translations, SecondRemediationRows);
        MergeCompactRows(_translations, ThirdRemediationRows);
        MergeCompactRows(_translations, SubtitleMediaRows);
        SharedVideoTranslations.Merge(_translations);
        EncodingTranslations.Merge(_translations);
        OnlineFeatureTranslations.Merge(_translations);
        ProFeatureTranslations.Merge(_translations);
        ProUiTranslations.Merge(_translations);
        // This is the union of English keys over all languages: a text counts as known if any
        // single language translates it.
        _knownEnglishTexts = _translations.Values.SelectMany(map => map.Keys).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Each line has the form "code|||english|||translation", for example "fr|||Open|||Ouvrir" sets
    /// translations["fr"]["Open"]. Splitting into at most 3 parts keeps any further "|||" inside
    /// the translation. Lines with fewer parts, or with a code that has no map, are skipped
    /// silently.
    /// </summary>
    private static void MergeFeatureRows(Dictionary<string, Dictionary<string, string>> translations, string rows)
    {
        foreach (string row in rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = row.Split("|||", 3);
            if (parts.Length == 3 && translations.TryGetValue(parts[0], out Dictionary<string, string>? map))
            {
                map[parts[1]] = parts[2];
            }
        }
    }

    /// <summary>
    /// Each line holds the English text followed by nine translations, in the order of the
    /// languages array, so a valid row splits into exactly 10 parts. Any other count skips the row.
    /// The split has no limit, so a translation cannot itself contain "|||".
    /// </summary>
    private static void MergeCompactRows(Dictionary<string, Dictionary<string, string>> translations, string rows)
    {
        string[] languages = ["zh-CN", "zh-TW", "es", "pt-BR", "de", "fr", "ja", "ko", "ru"];
        foreach (string row in rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = row.Split("|||");
            if (parts.Length != languages.Length + 1) continue;
            for (int i = 0; i < languages.Length; i++)
                translations[languages[i]][parts[0]] = parts[i + 1];
        }
    }
    /// <summary>
    /// NormalizeCode turns anything unrecognised into "en", so First always finds a match. Both the
    /// calling thread's UI culture and the default for new threads are set.
    /// </summary>
    public void SetLanguage(string code)
    {
        code = NormalizeCode(code);
        var option = Languages.First(language => language.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        LanguageCode = option.Code;
        Culture = CultureInfo.GetCultureInfo(option.CultureName);
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing translation falls back to the English input. With no arguments the template comes
    /// back unformatted, braces included. A FormatException, for example from a "{1}" placeholder
    /// with only one argument, returns the unformatted template instead of throwing. For example,
    /// Text("{0} files", 3) with no translation yields "3 files".
    /// </summary>
    public string Text(string english, params object[] arguments)
    {
        string? value = TryTranslate(LanguageCode, english, out var translated) ? translated : english;
        if (arguments.Length == 0) return value;

        try
        {
            return string.Format(Culture, value, arguments);
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// The whole name is tried first, and then known tokens are replaced one by one. Longer tokens
    /// come before the tokens they contain ("Large Avatar" before "Large", "Scale up to" before "up
    /// to"), so the longer phrase is translated as a unit. A token with no translation is replaced
    /// by itself, so "High Quality 720p" becomes the translation of "High Quality" followed by "
    /// 720p".
    /// </summary>
    public string PresetName(string name)
    {
        if (LanguageCode == "en") return name;
        string translated = Text(name);
        if (!string.Equals(translated, name, StringComparison.Ordinal)) return translated;

        foreach (string token in new[]
        {
            "Original Size", "Original size", "Original Quality", "High Quality", "Good Quality", "Medium Quality",
            "Low Quality", "Same as input", "Lossless", "Progressive Download", "Scale up to", "Video for PowerPoint",
            "Animated GIF", "Social image", "up to", "Full HD", "Large Avatar", "Medium Avatar",
            "Small Avatar", "Large", "Medium", "Small"
        })
        {
            name = name.Replace(token, Text(token), StringComparison.Ordinal);
        }

        return name;
    }

    /// <summary>
    /// Content is set as a local value here. The stored key and arguments let a later Apply produce
    /// the same formatted text in a new language.
    /// </summary>
    public void SetLocalizedContent(ContentControl target, string english, params object[] arguments)
    {
        target.SetValue(ContentKeyProperty, english);
        target.SetValue(ContentArgumentsProperty, arguments);
        target.Content = Text(english, arguments);
    }

    public void SetLocalizedToolTip(DependencyObject target, string english, params object[] arguments)
    {
        target.SetValue(ToolTipKeyProperty, english);
        target.SetValue(ToolTipArgumentsProperty, arguments);
        target.SetValue(ToolTipService.ToolTipProperty, Text(english, arguments));
    }

    // A catalog is complete only when it has a row for every known English text.
    public bool HasCompleteCatalog(string code, out IReadOnlyList<string> missing)
    {
        // English is complete by definition, because the known set is made from the catalogs' own
        // keys.
        if (code.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            missing = [];
            return true;
        }

        // An unknown code reports every known text as missing, in hash-set order and unsorted.
        if (!_translations.TryGetValue(code, out var map))
        {
            missing = _knownEnglishTexts.ToList();
            return false;
        }

        // Only direct keys count here. The suffix fallback in TryTranslate is not considered, so
        // "Save..." is missing even when "Save" is present.
        missing = _knownEnglishTexts.Where(key => !map.ContainsKey(key)).OrderBy(key => key).ToList();
        return missing.Count == 0;
    }

    /// <summary>
    /// For English this counts the known texts. For any other code it counts that map's entries,
    /// and it gives 0 for a code with no map.
    /// </summary>
    internal int CatalogEntryCount(string code)
        => code.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? _knownEnglishTexts.Count
            : _translations.TryGetValue(code, out var map) ? map.Count : 0;

    /// <summary>
    /// Unlike HasCompleteCatalog, this goes through TryTranslate, so a suffix-derived match counts.
    /// A blank or whitespace-only translation does not.
    /// </summary>
    internal bool HasCatalogEntry(string code, string english)
        => code.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? IsKnownText(english)
            : TryTranslate(code, english, out var value) && !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Splits off a trailing ellipsis or colon and trims the rest. Three dots become a single
    /// ellipsis character: "Open file..." gives ("Open file", "…"), "Name:" gives ("Name", ":"),
    /// and "Open" gives ("Open", "").
    /// </summary>
    private static (string Core, string Suffix) BaseText(string text)
        => text.EndsWith("…", StringComparison.Ordinal) ? (text[..^1].TrimEnd(), "…")
        : text.EndsWith("...", StringComparison.Ordinal) ? (text[..^3].TrimEnd(), "…")
        : text.EndsWith(':') ? (text[..^1].TrimEnd(), ":") : (text, "");

    private bool IsKnownText(string text) => _knownEnglishTexts.Contains(text) || _knownEnglishTexts.Contains(BaseText(text).Core);

    /// <summary>
    /// value starts as the English input, so callers get that input back on failure. For "en",
    /// success only means the text is known. The base form is tried only when the direct lookup
    /// fails: with "Export" mapped, "Export:" yields that translation followed by ":".
    /// </summary>
    private bool TryTranslate(string code, string english, out string value)
    {
        value = english;
        if (code.Equals("en", StringComparison.OrdinalIgnoreCase)) return IsKnownText(english);
        if (!_translations.TryGetValue(code, out var map)) return false;
        if (map.TryGetValue(english, out var direct)) { value = direct; return true; }

        var (core, suffix) = BaseText(english);
        if (suffix.Length > 0 && map.TryGetValue(core, out string? translatedCore)) { value = translatedCore + suffix; return true; }
        return false;
    }

    /// <summary>
    /// Language and FlowDirection are set only on the root, and only when the root is a
    /// FrameworkElement. Descendants get them through normal WPF property inheritance.
    /// </summary>
    public void Apply(DependencyObject root)
    {
        if (root is FrameworkElement element)
        {
            element.SetCurrentValue(FrameworkElement.LanguageProperty, XmlLanguage.GetLanguage(Culture.IetfLanguageTag));
            element.SetCurrentValue(FrameworkElement.FlowDirectionProperty, Culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
        }

        // The logical and visual trees overlap, so the visited set makes sure each object is
        // processed once. An explicit stack keeps deep trees from using up the call stack. Grid
        // columns and context menus are pushed by hand because the tree helpers do not return them
        // as children.
        var visited = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current)) continue;
            ApplyObject(current);

            if (current is DataGrid grid) foreach (var column in grid.Columns) stack.Push(column);
            if (current is ListView list && list.View is GridView gridView) foreach (var column in gridView.Columns) stack.Push(column);
            foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>()) stack.Push(child);
            if (current is Visual or Visual3D) for (int i = 0, count = VisualTreeHelper.GetChildrenCount(current); i < count; i++) stack.Push(VisualTreeHelper.GetChild(current, i));
            if (current is FrameworkElement fe && fe.ContextMenu is not null) stack.Push(fe.ContextMenu);
        }
    }

    /// <summary>
    /// Returns the distinct keys that have a translation differing from the key while the element
    /// still shows the English key, sorted. It only inspects elements whose key property is set,
    /// and it always returns an empty list while the language is English.
    /// </summary>
    public IReadOnlyList<string> AuditUntranslated(DependencyObject root)
    {
        var remaining = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current)) continue;
            if (current is Window w) AuditProperty(w, Window.TitleProperty, TitleKeyProperty, remaining);
            if (current is TextBlock t) AuditProperty(t, TextBlock.TextProperty, TextKeyProperty, remaining);
            if (current is Run run) AuditProperty(run, Run.TextProperty, TextKeyProperty, remaining);
            if (current is DataGridColumn dataColumn) AuditProperty(dataColumn, DataGridColumn.HeaderProperty, HeaderKeyProperty, remaining);
            if (current is GridViewColumn gridColumn) AuditProperty(gridColumn, GridViewColumn.HeaderProperty, HeaderKeyProperty, remaining);
            if (current is HeaderedItemsControl headered) AuditProperty(headered, HeaderedItemsControl.HeaderProperty, HeaderKeyProperty, remaining);
            else if (current is HeaderedContentControl headeredContent) AuditProperty(headeredContent, HeaderedContentControl.HeaderProperty, HeaderKeyProperty, remaining);
            // A HeaderedContentControl is also a ContentControl, so both its header and its
            // content are checked.
            if (current is ContentControl content) AuditProperty(content, ContentControl.ContentProperty, ContentKeyProperty, remaining);
            if (current is DataGrid grid) foreach (var column in grid.Columns) stack.Push(column);
            if (current is ListView list && list.View is GridView gridView) foreach (var column in gridView.Columns) stack.Push(column);
            if (current is FrameworkElement element)
            {
                AuditProperty(element, ToolTipService.ToolTipProperty, ToolTipKeyProperty, remaining);
                AuditProperty(element, AutomationProperties.NameProperty, AutomationKeyProperty, remaining);
                AuditProperty(element, AutomationProperties.HelpTextProperty, AutomationHelpKeyProperty, remaining);
            }
            foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>()) stack.Push(child);
            if (current is Visual or Visual3D) for (int i = 0, count = VisualTreeHelper.GetChildrenCount(current); i < count; i++) stack.Push(VisualTreeHelper.GetChild(current, i));
        }
        return remaining.OrderBy(value => value).ToList();
    }

    /// <summary>
    /// Accepts a code or a native display name, trimmed and compared without case: "Deutsch" gives
    /// "de", " zh-cn " gives "zh-CN". Null, blank or unrecognised input gives "en".
    /// </summary>
    public static string NormalizeCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "en";
        string legacy = value.Trim().ToLowerInvariant() switch
        {
            "english" => "en",
            "简体中文" => "zh-CN",
            "繁體中文" => "zh-TW",
            "español" => "es",
            "português" => "pt-BR",
            "deutsch" => "de",
            "français" => "fr",
            "日本語" => "ja",
            "한국어" => "ko",
            "русский" => "ru",
            _ => value.Trim()
        };
        return Languages.FirstOrDefault(language => language.Code.Equals(legacy, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
    }

    /// <summary>
    /// An object can match several branches. A Button, for example, is both a ContentControl and a
    /// FrameworkElement, so its content, tool tip, automation name and help text are all refreshed.
    /// </summary>
    private void ApplyObject(DependencyObject value)
    {
        if (value is Window window) ApplyProperty(window, Window.TitleProperty, TitleKeyProperty);
        if (value is TextBlock textBlock) ApplyProperty(textBlock, TextBlock.TextProperty, TextKeyProperty);
        if (value is Run run) ApplyProperty(run, Run.TextProperty, TextKeyProperty);
        if (value is DataGridColumn dataColumn) ApplyProperty(dataColumn, DataGridColumn.HeaderProperty, HeaderKeyProperty);
        if (value is GridViewColumn gridColumn) ApplyProperty(gridColumn, GridViewColumn.HeaderProperty, HeaderKeyProperty);
        if (value is HeaderedItemsControl headered) ApplyProperty(headered, HeaderedItemsControl.HeaderProperty, HeaderKeyProperty);
        else if (value is HeaderedContentControl headeredContent) ApplyProperty(headeredContent, HeaderedContentControl.HeaderProperty, HeaderKeyProperty);
        if (value is ContentControl content) ApplyProperty(content, ContentControl.ContentProperty, ContentKeyProperty);
        if (value is FrameworkElement element)
        {
            ApplyProperty(element, ToolTipService.ToolTipProperty, ToolTipKeyProperty);
            ApplyProperty(element, AutomationProperties.NameProperty, AutomationKeyProperty);
            ApplyProperty(element, AutomationProperties.HelpTextProperty, AutomationHelpKeyProperty);
        }
    }

    /// <summary>
    /// When no key is stored yet, the current value is adopted as the key only if the property is
    /// not data-bound, holds a string and is known English text. This keeps binding results and
    /// arbitrary text from being overwritten. Only Content and ToolTip carry stored format
    /// arguments; the other properties are translated without arguments.
    /// </summary>
    private void ApplyProperty(DependencyObject target, DependencyProperty property, DependencyProperty keyProperty)
    {
        // Text blocks marked as live text show runtime data and are never localized.
        if (property == TextBlock.TextProperty && (bool)target.GetValue(LiveTextProperty)) return;

        if (target.GetValue(keyProperty) is not string key)
        {
            if (BindingOperations.IsDataBound(target, property) || target.GetValue(property) is not string legacyEnglish || !IsKnownText(legacyEnglish)) return;
            key = legacyEnglish;
            target.SetValue(keyProperty, key);
        }
        object[]? arguments = property == ContentControl.ContentProperty ? target.GetValue(ContentArgumentsProperty) as object[]
            : property == ToolTipService.ToolTipProperty ? target.GetValue(ToolTipArgumentsProperty) as object[] : null;
        // SetCurrentValue preserves other value sources that may deliberately
        // drive a control (notably markup TwoWay bindings) while still refreshing
        // the active language.
        target.SetCurrentValue(property, Text(key, arguments ?? Array.Empty<object>()));
    }

    /// <summary>
    /// Elements without a key are skipped. So are keys whose translation equals the key, such as
    /// every key in English or a key with no catalog row. Formatted keys are compared as their
    /// templates, because no arguments are passed.
    /// </summary>
    private void AuditProperty(DependencyObject target, DependencyProperty property, DependencyProperty keyProperty, ISet<string> remaining)
    {
        if (target.GetValue(keyProperty) is not string key) return;
        if (Text(key).Equals(key, StringComparison.Ordinal)) return;
        if (target.GetValue(property) is string current && current.Equals(key, StringComparison.Ordinal)) remaining.Add(key);
    }

    /// <summary>
    /// Each line is "english|||translation", split at the first separator, so the translation may
    /// contain "|||". The check separator &gt; 0 skips lines that have no separator or an empty
    /// English part, and a later duplicate line overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> Parse(string text)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = raw.IndexOf("|||", StringComparison.Ordinal);
            if (separator > 0) dictionary[raw[..separator]] = raw[(separator + 3)..];
        }
        return dictionary;
    }
}
