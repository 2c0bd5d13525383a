/*
 * Builds the Help Center's categories, articles and id lookup for the current language, and
 * republishes them when that language or the remote content changes. Load reads an embedded
 * document, gzipped or plain JSON, and falls back to English. It then overlays remote JSON by id
 * through Merge, restores article types from the English embed, tops up missing English entries,
 * and swaps the results in under one lock. Each load builds fresh lists, so readers always hold
 * whole snapshots. Reload runs Load and raises ContentChanged, which HelpSearchService uses to
 * rebuild its index.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;

namespace EvmeRen.Services.Help
{
    /// <summary>
    /// Single authoring source for the Help Center. Ships embedded content per language
    /// that can be overridden by remote JSON content. Never throws on malformed content.
    /// Missing localized entries fall back to English.
    /// </summary>
    public sealed class HelpContentService
    {
        /// <summary>
        /// Shared by embedded and remote parsing: property names match regardless of case, JSON
        /// comments and trailing commas are tolerated, and enum values such as article types may be
        /// written as names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public static HelpContentService Instance { get; } = new();

        /// <summary>
        /// Guards only the swap and the reads of the four published fields below. Each load
        /// replaces the lists wholesale, so a reader that took a reference keeps a consistent
        /// snapshot.
        /// </summary>
        private readonly object _gate = new();
        private List<HelpCategory> _categories = new();
        private List<HelpArticle> _articles = new();
        private Dictionary<string, HelpArticle> _byId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This field and _enDoc are built lazily from the English embed and never cleared here, so
        /// Reload does not re-read English content once it is cached.
        /// </summary>
        private Dictionary<string, HelpArticleType>? _enTypeById;
        private HelpContentDocument? _enDoc;
        /// <summary>
        /// Language of the last completed load; OnLocalizationChanged compares against it to skip
        /// reloads for the same language.
        /// </summary>
        private string _loadedLanguage = string.Empty;

        private HelpContentService()
        {
            // Content is loaded before subscribing, so the instance is usable even when the
            // localization subscription throws.
            Load();
            try
            {
                LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
            }
            catch
            {
                // Localization unavailable: English content still loads.
            }
        }

        /// <summary>Raised after content is reloaded (language change or remote update).</summary>
        public event EventHandler? ContentChanged;

        /// <summary>
        /// Optional remote content provider returning JSON for a language code.
        /// Callers invoke <see cref="Reload"/> after refresh completes.
        /// </summary>
        public Func<string, string?>? RemoteJsonProvider { get; set; }

        /// <summary>
        /// Returns the current list reference; a later load publishes a new list rather than
        /// changing this one.
        /// </summary>
        public IReadOnlyList<HelpCategory> Categories
        {
            get { lock (_gate) return _categories; }
        }

        public IReadOnlyList<HelpArticle> Articles
        {
            get { lock (_gate) return _articles; }
        }

        /// <summary>
        /// Case-insensitive id lookup; null or blank ids return null without taking the lock.
        /// </summary>
        public HelpArticle? GetById(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            lock (_gate)
            {
                return _byId.TryGetValue(id, out var a) ? a : null;
            }
        }

        /// <summary>
        /// Synchronous: remote content comes from invoking RemoteJsonProvider inside Load, so
        /// ContentChanged fires only after the new lists are published.
        /// </summary>
        public void Reload()
        {
            Load();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnLocalizationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A reload happens only for CurrentLanguage changes whose new value differs from the
            // loaded language, ignoring case.
            if (e.PropertyName != "CurrentLanguage") return;
            var lang = SafeCurrentLanguage();
            if (string.Equals(lang, _loadedLanguage, StringComparison.OrdinalIgnoreCase)) return;
            Reload();
        }

        private void Load()
        {
            var lang = SafeCurrentLanguage();
            // Fallback order is the embedded current language, then embedded English, then a
            // document built with null lists. English is not read twice when it was already the
            // requested language.
            var doc = LoadEmbeddedDocument(lang);
            if (doc is null)
            {
                doc = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : LoadEmbeddedDocument("en");
                doc ??= new HelpContentDocument(null, null);
            }

            // Remote content is requested for the current language even when the embed fell back
            // to English, and only a non-empty remote document is merged.
            var remote = LoadRemoteDocument(lang);
            var merged = remote is null ? doc : Merge(doc, remote);

            var categories = new List<HelpCategory>(merged.Categories);
            categories.Sort(static (a, b) => a.Order.CompareTo(b.Order));

            var articles = new List<HelpArticle>(merged.Articles);
            var enMap = EnglishTypeMap();
            // A localized article still typed Guide takes the English type when the English embed
            // gives the same id a different type. For example, an id typed Guide here but typed
            // otherwise in English gets the English type. The change is copied through a
            // with-expression, so the source entry is untouched.
            for (var i = 0; i < articles.Count; i++)
            {
                var a = articles[i];
                if (a.Type == HelpArticleType.Guide &&
                    !string.IsNullOrWhiteSpace(a.Id) &&
                    enMap.TryGetValue(a.Id, out var t) &&
                    t != HelpArticleType.Guide)
                {
                    articles[i] = a with { Type = t };
                }
            }

            // Keep English articles/categories when localized content omitted them.
            if (!string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase))
            {
                // Presence is decided by id alone, ignoring case. Blank ids never count as
                // present, and English entries with blank ids are never added.
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in articles)
                    if (!string.IsNullOrWhiteSpace(a.Id)) seenIds.Add(a.Id);
                var seenCats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in categories)
                    if (!string.IsNullOrWhiteSpace(c.Id)) seenCats.Add(c.Id);

                var enDoc = EnglishDoc();
                // Appended English articles go to the end and skip the Guide correction above,
                // since they already carry the English type.
                foreach (var ea in enDoc.Articles)
                    if (!string.IsNullOrWhiteSpace(ea.Id) && !seenIds.Contains(ea.Id))
                        articles.Add(ea);
                var categoriesChanged = false;
                foreach (var ec in enDoc.Categories)
                    if (!string.IsNullOrWhiteSpace(ec.Id) && !seenCats.Contains(ec.Id))
                    {
                        categories.Add(ec);
                        categoriesChanged = true;
                    }
                // A second sort is needed only when English categories were appended after the
                // first one.
                if (categoriesChanged) categories.Sort(static (a, b) => a.Order.CompareTo(b.Order));
            }

            // If two articles share an id, the later one wins the lookup, although both stay in
            // Articles.
            var byId = new Dictionary<string, HelpArticle>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in articles)
                if (!string.IsNullOrWhiteSpace(a.Id)) byId[a.Id] = a;

            // All four fields change together, so GetById, Categories, Articles and the language
            // check never see a mix of two loads.
            lock (_gate)
            {
                _categories = categories;
                _articles = articles;
                _byId = byId;
                _loadedLanguage = lang;
            }
        }

        /// <summary>
        /// An overlay entry replaces the base entry with the same id, ignoring case, and takes its
        /// position. Overlay-only entries are appended after all base ones, in overlay order. Base
        /// entries with blank ids are kept and overlay entries with blank ids are dropped. Example:
        /// base [a, b] with overlay [B', c] gives [a, B', c].
        /// </summary>
        private static HelpContentDocument Merge(HelpContentDocument baseDoc, HelpContentDocument overlay)
        {
            var overlayCats = new Dictionary<string, HelpCategory>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in overlay.Categories)
                if (!string.IsNullOrWhiteSpace(c.Id)) overlayCats[c.Id] = c;
            var overlayArticles = new Dictionary<string, HelpArticle>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in overlay.Articles)
                if (!string.IsNullOrWhiteSpace(a.Id)) overlayArticles[a.Id] = a;

            var mergedCats = new List<HelpCategory>();
            var usedCats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in baseDoc.Categories)
            {
                if (!string.IsNullOrWhiteSpace(c.Id) && overlayCats.TryGetValue(c.Id, out var o))
                {
                    mergedCats.Add(o);
                    usedCats.Add(c.Id);
                }
                else
                {
                    mergedCats.Add(c);
                    if (!string.IsNullOrWhiteSpace(c.Id)) usedCats.Add(c.Id);
                }
            }
            foreach (var c in overlay.Categories)
                if (!string.IsNullOrWhiteSpace(c.Id) && !usedCats.Contains(c.Id)) mergedCats.Add(c);

            var mergedArticles = new List<HelpArticle>();
            var usedArticles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in baseDoc.Articles)
            {
                if (!string.IsNullOrWhiteSpace(a.Id) && overlayArticles.TryGetValue(a.Id, out var o))
                {
                    mergedArticles.Add(o);
                    usedArticles.Add(a.Id);
                }
                else
                {
                    mergedArticles.Add(a);
                    if (!string.IsNullOrWhiteSpace(a.Id)) usedArticles.Add(a.Id);
                }
            }
            foreach (var a in overlay.Articles)
                if (!string.IsNullOrWhiteSpace(a.Id) && !usedArticles.Contains(a.Id)) mergedArticles.Add(a);

            return new HelpContentDocument(mergedCats, mergedArticles);
        }

        /// <summary>
        /// Reads the English embed once and caches it. A missing or unparsable embed is cached as
        /// the null-list document, so it is not retried.
        /// </summary>
        private HelpContentDocument EnglishDoc()
        {
            var cached = _enDoc;
            if (cached is not null) return cached;
            HelpContentDocument doc;
            try
            {
                doc = LoadEmbeddedDocument("en") ?? new HelpContentDocument(null, null);
            }
            catch
            {
                doc = new HelpContentDocument(null, null);
            }
            _enDoc = doc;
            return doc;
        }

        /// <summary>
        /// Maps each English article id to its type, where the last of any duplicate ids wins;
        /// built once from EnglishDoc and cached.
        /// </summary>
        private Dictionary<string, HelpArticleType> EnglishTypeMap()
        {
            var cached = _enTypeById;
            if (cached is not null) return cached;
            var map = new Dictionary<string, HelpArticleType>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in EnglishDoc().Articles)
                if (!string.IsNullOrWhiteSpace(a.Id)) map[a.Id] = a.Type;
            _enTypeById = map;
            return map;
        }

        /// <summary>
        /// Tries the resource "help.{code}.json.gz" first, then "help.{code}.json". If the gzipped
        /// resource exists but fails to decompress or parse, the exception is caught and null is
        /// returned without trying the plain one. Deserialize can also yield null for a JSON null
        /// literal.
        /// </summary>
        private HelpContentDocument? LoadEmbeddedDocument(string code)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Prefer gzipped embed; fall back to plain JSON.
                using (var stream = asm.GetManifestResourceStream("help." + code + ".json.gz"))
                {
                    if (stream is not null)
                    {
                        using var gz = new GZipStream(stream, CompressionMode.Decompress);
                        using var reader = new System.IO.StreamReader(gz, System.Text.Encoding.UTF8);
                        return JsonSerializer.Deserialize<HelpContentDocument>(reader.ReadToEnd(), JsonOptions);
                    }
                }
                using (var stream = asm.GetManifestResourceStream("help." + code + ".json"))
                {
                    if (stream is not null)
                    {
                        using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
                        return JsonSerializer.Deserialize<HelpContentDocument>(reader.ReadToEnd(), JsonOptions);
                    }
                }
            }
            catch
            {
                // Fall through to null.
            }
            return null;
        }

        /// <summary>
        /// Returns null when no provider is set, when it returns null or blank text, when parsing
        /// fails, or when the document has neither categories nor articles. An empty remote
        /// document therefore never hides embedded content.
        /// </summary>
        private HelpContentDocument? LoadRemoteDocument(string code)
        {
            try
            {
                var json = RemoteJsonProvider?.Invoke(code);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var doc = JsonSerializer.Deserialize<HelpContentDocument>(json, JsonOptions);
                    if (doc is not null && (doc.Categories.Count > 0 || doc.Articles.Count > 0))
                        return doc;
                }
            }
            catch
            {
                // ignore remote content errors
            }
            return null;
        }

        /// <summary>
        /// Falls back to "en" when localization throws or reports a blank language, so Load always
        /// has a code.
        /// </summary>
        private static string SafeCurrentLanguage()
        {
            try
            {
                var lang = LocalizationManager.Instance.CurrentLanguage;
                return string.IsNullOrWhiteSpace(lang) ? "en" : lang;
            }
            catch
            {
                return "en";
            }
        }
    }
}
