using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>
/// A language the app can run in — discovered from the files in the
/// Languages folder, so a translator adds one by dropping in a file.
/// </summary>
public record LanguageInfo(string Code, string Name);

/// <summary>The text of a key in XAML: <c>{loc:Loc KEY}</c>.</summary>
public class LocExtension(string key) : System.Windows.Markup.MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(key);
}

/// <summary>
/// UI translation by resource key.
///
/// German is the source and the fallback: a language file only needs to
/// contain the strings it translates, and anything it does not name is
/// shown in German. There are no compiled .resx catalogues — a JSON file
/// per language in <c>Languages/</c> is all a translator needs.
///
/// The <c>_Name</c> and <c>_Culture</c> entries in each file name the
/// language and the culture it formats with.
/// </summary>
public static class Loc
{
    private const string Fallback = "de";
    private static ResourceDictionary? _dictionary;

    public static string Current { get; private set; } = Fallback;

    static string Folder => Path.Combine(AppContext.BaseDirectory, "Languages");

    /// <summary>
    /// The resource key holding a column's header text.
    /// </summary>
    public static readonly DependencyProperty HeaderKeyProperty =
        DependencyProperty.RegisterAttached(
            "HeaderKey", typeof(string), typeof(Loc),
            new PropertyMetadata(null));

    /// <summary>Stores a column header's resource key.</summary>
    public static void SetHeaderKey(DependencyObject element, string value) => element.SetValue(HeaderKeyProperty, value);

    /// <summary>The column header key, when one was given.</summary>
    public static string? GetHeaderKey(DependencyObject element) => (string?)element.GetValue(HeaderKeyProperty);

    /// <summary>
    /// Sets every column's header from its <see cref="HeaderKeyProperty"/> key, or else from the key
    /// its header text names.
    /// </summary>
    public static void ApplyHeaders(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            var key = GetHeaderKey(column) ?? column.Header as string;
            // Columns without a key keep whatever header they already have.
            if (!string.IsNullOrEmpty(key)) column.Header = T(key);
        }
    }

    /// <summary>Raised after a new language has been applied.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Every language whose file ships with the app, by actual name.</summary>
    public static List<LanguageInfo> Available()
    {
        var list = new List<LanguageInfo>();
        if (!Directory.Exists(Folder)) return list;

        // Sorting by path gives a stable list order independent of the file system's enumeration
        // order.
        foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(f => f))
        {
            var values = Read(file);
            var code = Path.GetFileNameWithoutExtension(file);
            // A file without "_Name", or one that failed to read, is still listed under its
            // file-name code.
            list.Add(new LanguageInfo(code, values.GetValueOrDefault("_Name", code)));
        }
        return list;
    }

    /// <summary>
    /// Applies a language: the code's own file over the German fallback.
    /// Keys the chosen language leaves out keep their German text instead
    /// of showing the bare key name.
    /// </summary>
    public static void Load(string code)
    {
        // The German file is always read first, so its keys form the base that the chosen language
        // overwrites key by key; if it is missing or unreadable the base is empty and untranslated
        // keys show as their bare names.
        var strings = Read(Path.Combine(Folder, Fallback + ".json"));

        if (code != Fallback)
        {
            var file = Path.Combine(Folder, code + ".json");
            if (File.Exists(file))
                foreach (var (key, value) in Read(file)) strings[key] = value;
            else
                code = Fallback;
        }

        var dictionary = new ResourceDictionary();
        foreach (var (key, value) in strings) dictionary[key] = value;

        var merged = Application.Current.Resources.MergedDictionaries;
        // Only the dictionary this class added is removed, leaving other merged dictionaries in
        // place; without the removal each switch would stack another copy.
        if (_dictionary is not null) merged.Remove(_dictionary);
        merged.Add(dictionary);                       // last wins: language over fallback
        _dictionary = dictionary;
        Current = code;

        // DateTime formatting (ToString("d"), dates in printouts) follows
        // the culture. The selected language sets it, defaulting to de-DE
        // when its file names none.
        try
        {
            // The culture is taken from the merged strings, so a language without "_Culture"
            // inherits the German file's entry before the "de-DE" default.
            var culture = CultureInfo.GetCultureInfo(strings.GetValueOrDefault("_Culture", "de-DE"));
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            // The default-thread values make threads started later, such as print builders, format
            // dates the same way as the UI thread.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (CultureNotFoundException) { /* a file may name a custom culture */ }

        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Translates a resource key — a simple lookup, since the dictionary
    /// swap refreshes all `DynamicResource` bindings. Falls back to the
    /// key itself so a missing translation is visible, not blank.
    /// </summary>
    public static string T(string key) => Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Translates then formats — for text built around variable parts
    /// (names, counts). The translation owns the wording; the position
    /// of the parts comes from the {0}/{1} markers it supplies.
    /// </summary>
    public static string F(string key, params object?[] args) => string.Format(T(key), args);

    static Dictionary<string, string> Read(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // A JSON null document yields an empty dictionary rather than null; any non-string
            // value makes the whole file fail and count as empty.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }
}
