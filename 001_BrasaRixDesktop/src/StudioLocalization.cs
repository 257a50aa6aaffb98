/*
 * Translates studio texts between twelve languages using translation rows embedded in the
 * assembly, for both WPF windows and WebView2 pages. Rows from six JSON resources are merged into
 * lookup tables: one keyed by Italian and English text for plain labels, and one keyed by every
 * language's text for messages, including templates with {n} placeholders that are matched by
 * generated regexes. The chosen language is read from a per-user settings file and written back to
 * it. Changing the language raises LanguageChanged and posts a studio-language message to each
 * attached browser that is still alive. Browsers also receive the merged rows and the localization
 * scripts on every new document, while WPF windows are retranslated by a timer that walks their
 * visual tree and remembers each element's original text.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrasaRix.Desktop;
internal static class StudioLocalization
{
    /// <summary>
    /// Column order of every translation row: index 0 is Italian and 1 is English. A language's
    /// position here is the index used to pick its text from a row, so reordering this array breaks
    /// every lookup.
    /// </summary>
    private static readonly string[] Languages = { "it", "en", "fr", "de", "es", "nl", "pt", "ru", "ja", "zh", "ko", "tr" };
    private static readonly Dictionary<string, string[]> Terms = Load();
    /// <summary>
    /// Maps each text of each row, in any language, back to its row, plus every Terms key including
    /// aliases. Distinct drops row arrays that sit in Terms under both their Italian and English
    /// keys. When two rows share a text, the first one grouped wins.
    /// </summary>
    private static readonly Dictionary<string, string[]> MessageTerms = Terms.Values.Distinct().SelectMany(row => row.Select(value => (value, row))).Concat(Terms.Select(item => (value: item.Key, row: item.Value))).GroupBy(item => item.value, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().row, StringComparer.Ordinal);
    // The browser list is held apart, so that reading a text does not load the browser control's
    // assembly; a language change reaches it only once a browser was attached.
    private static bool browsersAttached;
    private static class BrowserList
    {
        /// <summary>
        /// Weak references let a closed browser be collected; dead entries are pruned here and in
        /// AttachBrowserAsync.
        /// </summary>
        internal static readonly List<WeakReference<WebView2>> Items = new();
        internal static void Post(string language)
        {
            // Iterates a copy because entries are removed inside the loop.
            foreach (var reference in Items.ToArray())
                if (!reference.TryGetTarget(out var browser)) Items.Remove(reference);
                else
                    try
                    {
                        // A browser whose CoreWebView2 is still null is skipped but kept in the
                        // list.
                        browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-language", language }));
                    }
                    catch (ObjectDisposedException)
                    {
                        Items.Remove(reference);
                    }
        }
    }
    /// <summary>
    /// Placeholder templates become anchored regexes, tried longest literal text first so a
    /// specific template wins over a looser one that would also match.
    /// </summary>
    private static readonly ValueTuple<Regex, string, int[]>[] MessagePatterns = MessageTerms.Keys
        .Where(source => Regex.IsMatch(source, @"\{\d+\}")).OrderByDescending(source => Regex.Replace(source, @"\{\d+\}", "").Length)
        .Select(source =>
        {
            var matches = Regex.Matches(source, @"\{(\d+)\}");
            var pattern = Regex.Escape(source);
            // For example, "Saved {0} of {1}" escapes to "Saved\ \{0}\ of\ \{1}", then each
            // escaped placeholder becomes a lazy group: "Saved\ (.*?)\ of\ (.*?)".
            foreach (Match match in matches) pattern = pattern.Replace(Regex.Escape(match.Value), "(.*?)");
            // The int array records which placeholder each capture group fills, in order of
            // appearance; "{1} of {0}" gives [1, 0].
            return ("^" + pattern + "$", source, matches.Select(match => int.Parse(match.Groups[1].Value)).ToArray());
        })
        .Select(item => (new Regex(item.Item1, RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking), item.Item2, item.Item3))
        .ToArray();
    /// <summary>
    /// Keyed by language and untrimmed source, so switching languages never returns a stale
    /// translation.
    /// </summary>
    private static readonly ConcurrentDictionary<(string language, string text), string> MessageCache = new();
    private static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moving Projects", "BrasaRix", "studio-language.json");
    /// <summary>
    /// Read once when the type initializes.
    /// </summary>
    internal static string Language { get; private set; } = ReadLanguage();
    internal static event Action? LanguageChanged;

    private static Dictionary<string, string[]> Load()
    {
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        using var document = JsonDocument.Parse(BrowserResource);
        foreach (var value in document.RootElement.GetProperty("rows").EnumerateArray())
        {
            var row = value.EnumerateArray().Select(item => item.GetString()!).ToArray();
            // A row of the wrong length or with a blank cell aborts loading, and with it the whole
            // type.
            if (row.Length != Languages.Length || row.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("Incomplete studio translation row.");
            // Italian is the primary key, so a later row with the same Italian text replaces the
            // earlier one. English is only a fallback key and never displaces an existing entry.
            result[row[0]] = row;
            result.TryAdd(row[1], row);
        }
        // Runs after all rows, so an alias may point at any row's key; a target that is not a key
        // throws and aborts loading.
        foreach (var alias in document.RootElement.GetProperty("aliases").EnumerateObject()) result[alias.Name] = result[alias.Value.GetString()!];
        return result;
    }

    private static string ReadLanguage()
    {
        try
        {
            var value = File.ReadAllText(Settings).Trim();
            // Unknown or empty file contents fall back to Italian, as does a missing file through
            // IOException.
            return Languages.Contains(value) ? value : "it";
        }
        catch (IOException)
        {
            return "it";
        }
        catch (UnauthorizedAccessException)
        {
            return "it";
        }
    }

    internal static string Text(string source)
    {
        var text = source.Trim();
        // Single letters, such as axis names, are returned untouched.
        if (text.Length == 1 && char.IsLetter(text[0])) return source;
        // Lookup uses the trimmed text, so a translated result loses the source's surrounding
        // whitespace.
        if (Terms.TryGetValue(text, out var direct)) return direct[Array.IndexOf(Languages, Language)];
        // A trailing unit is split off and kept: "Speed (km/h)" becomes Text of "Speed" followed
        // by " (km/h)". Unknown text returns the source unchanged.
        var suffix = Regex.Match(text, @"^(.*?)(\s+\((?:m|s|min|h|ha|km|km/h|t|mm|m²|m³|l/s|%)\))$");
        return suffix.Success && Terms.TryGetValue(suffix.Groups[1].Value, out var value)
            ? value[Array.IndexOf(Languages, Language)] + suffix.Groups[2].Value
            : source;
    }

    /// <summary>
    /// An unknown language falls back to English instead of throwing. The any-language table is
    /// used, and the cache is bypassed.
    /// </summary>
    internal static string ForLanguage(string source, string language)
        => TranslateMessage(source, Languages.Contains(language) ? language : "en");

    /// <summary>
    /// Placeholders are filled after translation, so a translated template may reorder them. An
    /// index beyond the arguments is left as literal "{n}", and values are formatted in the current
    /// culture.
    /// </summary>
    internal static string Format(string source, params object[] arguments)
        => Regex.Replace(Text(source), @"\{(\d+)\}", match => int.TryParse(match.Groups[1].Value, out var index) && index < arguments.Length ? Convert.ToString(arguments[index], CultureInfo.CurrentCulture) ?? "" : match.Value);

    internal static string Message(string source)
    {
        if (MessageCache.TryGetValue((Language, source), out var cached)) return cached;
        // Clearing the whole cache at 2048 entries bounds its size; entries for every language are
        // dropped together.
        if (MessageCache.Count >= 2048) MessageCache.Clear();
        return MessageCache.GetOrAdd((Language, source), key => TranslateMessage(key.text, key.language));
    }

    private static string TranslateMessage(string source, string language)
    {
        // A text in any language maps straight to its row, then to the target language's cell.
        if (MessageTerms.TryGetValue(source.Trim(), out var direct)) return direct[Array.IndexOf(Languages, language)];
        foreach (var (pattern, template, names) in MessagePatterns)
        {
            // Cheap prefilter: the literal text before the first placeholder must open the source
            // before the regex runs. A template starting with a placeholder has prefix 0 and
            // always goes to the regex.
            var prefix = template.IndexOf('{');
            if (prefix <= 0 || source.AsSpan().StartsWith(template.AsSpan(0, prefix), StringComparison.Ordinal))
            {
                var match = pattern.Match(source);
                if (!match.Success) continue;
                // The array is sized by the highest placeholder number; captured strings are
                // inserted untranslated.
                var values = new object[names.Max() + 1];
                for (var index = 0; index < names.Length; index++) values[names[index]] = match.Groups[index + 1].Value;
                // For example, "Saved 3 of 10" matches "Saved {0} of {1}", values become ["3",
                // "10"], and the target language's template is filled by placeholder number.
                return Regex.Replace(MessageTerms[template][Array.IndexOf(Languages, language)], @"\{(\d+)\}", field => Convert.ToString(values[int.Parse(field.Groups[1].Value)]) ?? "");
            }
        }
        // A trailing counter such as " · 3/10" or " · 45%" is split off. The rest is translated
        // recursively through the cache, and the counter is reattached.
        var detailed = Regex.Match(source, @"^(.*?)( · \d+(?:/\d+|%))$");
        if (!detailed.Success) return source;
        return MessageCache.GetOrAdd((language, detailed.Groups[1].Value), key => TranslateMessage(key.text, key.language)) + detailed.Groups[2].Value;
    }

    private static string ReadResource(string name)
    {
        // Resources are named with the "BrasaRix.Desktop.Results." prefix; a missing one throws.
        using var resource = typeof(StudioLocalization).Assembly.GetManifestResourceStream($"BrasaRix.Desktop.Results.{name}") ?? throw new FileNotFoundException("Studio translations are missing: " + name);
        using var reader = new StreamReader(resource);
        return reader.ReadToEnd();
    }

    internal static string BrowserResource
    {
        get
        {
            // All six documents are parsed again on every access, both by Load and by
            // BrowserScript.
            using var core = JsonDocument.Parse(ReadResource("studio-core-translations.json"));
            using var ui = JsonDocument.Parse(ResultsResources.Read("studio-translations.json"));
            using var activity = JsonDocument.Parse(ReadResource("studio-activity-translations.json"));
            using var environment = JsonDocument.Parse(ReadResource("environment-terms.json"));
            using var specialist = JsonDocument.Parse(ReadResource("specialist-terms.json"));
            using var algorithm = JsonDocument.Parse(ReadResource("algorithm-terms.json"));
            // Concatenation order decides which row keeps a shared key in Load. Clone keeps the
            // rows valid after the documents are disposed at the end of the getter.
            var rows = core.RootElement.GetProperty("rows").EnumerateArray()
                .Concat(ui.RootElement.GetProperty("rows").EnumerateArray())
                .Concat(activity.RootElement.GetProperty("rows").EnumerateArray())
                .Concat(environment.RootElement.GetProperty("rows").EnumerateArray())
                .Concat(specialist.RootElement.GetProperty("rows").EnumerateArray())
                .Concat(algorithm.RootElement.GetProperty("rows").EnumerateArray())
                .Select(row => row.Clone()).ToArray();
            // Tags come only from the core file; otherwise an empty JSON object is sent.
            var tags = core.RootElement.TryGetProperty("tags", out var value) ? value.Clone() : JsonSerializer.SerializeToElement(new Dictionary<string, string>());
            var aliases = new Dictionary<string, string?>(StringComparer.Ordinal);
            // Aliases come from five documents, not algorithm-terms; a later document overrides an
            // earlier alias with the same name.
            foreach (var document in new[] { core.RootElement, ui.RootElement, activity.RootElement, environment.RootElement, specialist.RootElement })
                if (document.TryGetProperty("aliases", out var aliasElement))
                    foreach (var alias in aliasElement.EnumerateObject()) aliases[alias.Name] = alias.Value.GetString();
            return JsonSerializer.Serialize(new { languages = Languages, rows, tags, aliases});
        }
    }

    /// <summary>
    /// The globals are assigned before the scripts run, so the scripts find them. The language
    /// baked in here is the one current at injection; later changes arrive as posted messages.
    /// </summary>
    internal static string BrowserScript => "globalThis.brasaRixLanguage=" + JsonSerializer.Serialize(Language) + ";globalThis.brasaRixTranslationRows=" + BrowserResource + ";"
        + ResultsResources.Read("studio-localization.js") + "\n" + ResultsResources.Read("numeric-inputs.js") + "\n" + ResultsResources.Read("status-messages.js");

    internal static void SetLanguage(string language, bool persist = true)
    {
        // An unsupported code throws; setting the current language again is a no-op and raises no
        // event.
        if (!Languages.Contains(language)) throw new InvalidDataException("Unsupported studio language.");
        if (Language == language) return;
        // The property is updated before the file write, so a failing write leaves the new
        // language in memory but raises no event.
        Language = language;
        if (persist)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings)!);
            File.WriteAllText(Settings, language);
        }
        // Handlers run before browsers are notified and read the new Language.
        LanguageChanged?.Invoke();
        if (browsersAttached) BrowserList.Post(language);
    }

    internal static async Task AttachBrowserAsync(WebView2 browser)
    {
        // Set before anything else so that later language changes reach this browser.
        browsersAttached = true;
        BrowserList.Items.RemoveAll(reference => !reference.TryGetTarget(out _));
        // A browser that is already registered returns here, which prevents duplicate handlers and
        // scripts.
        if (BrowserList.Items.Any(reference => reference.TryGetTarget(out var item) && ReferenceEquals(item, browser))) return;
        BrowserList.Items.Add(new WeakReference<WebView2>(browser));
        await ApplicationZoomSettings.AttachBrowserAsync(browser);
        LabWorkspaceTabs.AttachBrowser(browser);
        await StudioContextInfo.AttachBrowserAsync(browser);
        await StudioHoverHelp.AttachBrowserAsync(browser);
        await LabShellBrowser.AttachAsync(browser);
        // Applies to documents created from now on; the current page is not affected.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BrowserScript);
        // Posting after each navigation keeps freshly loaded pages in step with the current
        // language.
        browser.CoreWebView2.NavigationCompleted += (_, _) => browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-language", language = Language }));
    }

    private const string ActivityStatusMessage = "desktop-activity-status:", ThemeMessage = "desktop-lab-themes:set:";

    /// <summary>
    /// A lab page's studio messages: the lab shell's command menus (LabShellBrowser),
    /// "desktop-activity-status:{...}" (the page's activity, which the window's refresh mirrors
    /// under its own prefix) and "desktop-lab-themes:set:&lt;theme&gt;". After a handled status or
    /// theme message the refresh sends the page the studio's current state; a failure goes to
    /// report. Any other message is left to the window (false).
    /// </summary>
    internal static async Task<bool> HandleBrowserMessageAsync(WebView2 browser, string json, Func<Task> refresh, Func<WebView2, Exception, Task> report)
    {
        // Lab shell commands are tried first and consume their message.
        if (LabShellBrowser.Handle(browser, json)) return true;
        string? text;
        try
        {
            using var message = JsonDocument.Parse(json);
            // Only a JSON string root is considered; an object or malformed JSON is left to the
            // window.
            text = message.RootElement.ValueKind == JsonValueKind.String ? message.RootElement.GetString() : null;
        }
        catch (JsonException) { return false; }
        if (text is null || !(text.StartsWith(ActivityStatusMessage, StringComparison.Ordinal) || text.StartsWith(ThemeMessage, StringComparison.Ordinal))) return false;
        try
        {
            // The text after the prefix is the theme name, or the activity payload.
            if (text.StartsWith(ThemeMessage, StringComparison.Ordinal)) ApplicationThemeSettings.Set(text[ThemeMessage.Length..]);
            else StudioActivityStatus.Receive(browser, text[ActivityStatusMessage.Length..]);
            // The refresh runs only after a successful set or receive. A failure in either one, or
            // in the refresh, goes to report, and the message still counts as handled.
            await refresh();
        }
        catch (Exception exception) { await report(browser, exception); }
        return true;
    }

    /// <summary>The current language, as posted after each navigation.</summary>
    internal static Task SendSnapshotAsync(WebView2 browser)
    {
        // Nothing is sent while CoreWebView2 is null.
        browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "studio-language", language = Language }));
        return Task.CompletedTask;
    }

    internal static void Attach(Window window)
    {
        // Remembers, per element and property, the text before translation and the text set, so a
        // later pass translates from the original rather than from an earlier translation.
        var originals = new Dictionary<(DependencyObject node, DependencyProperty property), (string original, string localized)>();
        (string original, string localized)? title = null;
        DependencyObject? projectCaption = null;
        // Resolved by reflection; if the type or method is absent, the project caption is never
        // excluded.
        var shellGetter = typeof(StudioLocalization).Assembly.GetType("BrasaRix.Desktop.ModuleHeader")?.GetMethod("Get", BindingFlags.Static | BindingFlags.NonPublic);
        void Localize(DependencyObject node, DependencyProperty property)
        {
            // Data-bound values, values not set locally (style or default) and non-string content
            // are left alone.
            if (BindingOperations.IsDataBound(node, property) || node.ReadLocalValue(property) == DependencyProperty.UnsetValue || node.GetValue(property) is not string current) return;
            var key = (node, property);
            // For example, "Percorsi" was shown as "Routes"; seeing "Routes" again yields original
            // "Percorsi". Any other text means the app replaced it, so it becomes the new
            // original.
            var original = originals.TryGetValue(key, out var previous) && current == previous.localized ? previous.original : current;
            var localized = Text(original);
            originals[key] = (original, localized);
            if (localized != current) node.SetCurrentValue(property, localized);
        }
        void Visit(DependencyObject node)
        {
            // User data, editable fields, grid rows and browser content are never translated, and
            // neither are their children.
            if (node == projectCaption || node is FrameworkElement { Tag: "studio-user-data" } or TextBox or PasswordBox or DataGridRow or WebView2) return;
            // HeaderedContentControl is tested before ContentControl because it derives from it,
            // so for those controls the header is translated and the content is not.
            var text = node is TextBlock ? TextBlock.TextProperty
                : node is HeaderedContentControl ? HeaderedContentControl.HeaderProperty
                : node is HeaderedItemsControl ? HeaderedItemsControl.HeaderProperty
                : node is ContentControl ? ContentControl.ContentProperty
                : null;
            if (text is not null) Localize(node, text);
            if (node is FrameworkElement) Localize(node, FrameworkElement.ToolTipProperty);
            // Grid columns are not in the visual tree, so opted-in columns are handled here.
            if (node is DataGrid grid)
                foreach (var column in grid.Columns.Where(column => column is IStudioLocalizedColumn))
                    Localize(column, DataGridColumn.HeaderProperty);
            var count = VisualTreeHelper.GetChildrenCount(node);
            for (var index = 0; index < count; index++) Visit(VisualTreeHelper.GetChild(node, index));
        }
        // Polling picks up newly created elements as well as language changes.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        timer.Tick += (_, _) =>
        {
            var shell = shellGetter?.Invoke(null, new object[] { window });
            projectCaption = shell?.GetType().GetProperty("Project")?.GetValue(shell) as DependencyObject;
            // Uses the same original-versus-localized check as Localize, applied to the window
            // title.
            var current = title is { } value && window.Title == value.localized ? value.original : window.Title;
            // Only the part before the suffix is translated. For example, "Routes · BrasaRix"
            // becomes Text("Routes") + " · BrasaRix".
            var localized = current.EndsWith(" · BrasaRix", StringComparison.Ordinal)
                ? Text(current[..^(" · BrasaRix".Length)]) + " · BrasaRix" : Text(current);
            title = (current, localized);
            if (window.Title != localized) window.Title = localized;
            // Only the window's surface subtree is visited.
            if (LabWindow.Surface(window) is DependencyObject surface) Visit(surface);
        };
        window.Loaded += (_, _) => timer.Start();
        window.Closed += (_, _) =>
        {
            // Stops polling and forgets remembered texts once the window is closed.
            timer.Stop();
            originals.Clear();
        };
    }
}
