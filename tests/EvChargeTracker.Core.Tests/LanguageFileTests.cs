/*
 * Collects every text key that the WPF project's C# and XAML sources ask for, by regular
 * expressions over the raw files, together with the largest number of format arguments any call
 * passes, and then checks de.json against that map. Keys built at run time from enum names are
 * added by hand, since no pattern can find them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Tests;

/// <summary>Every text key the WPF sources ask for stands in Languages/de.json, with the placeholders its call passes.</summary>
public class LanguageFileTests
{
    private static readonly string Wpf = Path.Combine(FindRoot(), "src", "EvChargeTracker.Wpf");

    /// <summary>
    /// Walks up from the test's output folder until a folder holds the solution file.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "EvChargeTracker.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>
    /// Build output under obj and bin is skipped.
    /// </summary>
    private static IEnumerable<string> Sources(string pattern) =>
        Directory.EnumerateFiles(Wpf, pattern, SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                        && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));

    /// <summary>The number of arguments after the key, counted to the call's closing parenthesis.</summary>
    private static int ArgumentsAfterKey(string text, int start)
    {
        // Depth starts at 1 for the call's open parenthesis, and only commas at that depth outside
        // string literals count: ", a, f(b, c))" gives 2, and the final ')' ends the loop.
        int depth = 1, count = 0;
        var quoted = false;
        for (var i = start; i < text.Length && depth > 0; i++)
        {
            var c = text[i];
            if (c == '"' && text[i - 1] != '\\') quoted = !quoted;
            else if (quoted) continue;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 1) count++;
        }
        return count;
    }

    [Fact]
    public void Every_key_the_app_uses_has_a_German_text()
    {
        var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Wpf, "Languages", "de.json")))!;
        Assert.Equal("de-DE", texts["_Culture"]);
        var used = new Dictionary<string, int>();
        // Keeps the largest argument count seen for a key, starting from 0 for a new one.
        void Use(string key, int arguments = 0) => used[key] = Math.Max(arguments, used.GetValueOrDefault(key));

        foreach (var file in Sources("*.cs"))
        {
            var code = File.ReadAllText(file);
            // The lookahead ends the match right after the key's closing quote, where the argument
            // count starts; T calls take no arguments.
            foreach (Match m in Regex.Matches(code, @"Loc\.(T|F)\(\s*""([A-Za-z0-9_]+)""(?=\s*[,)])"))
                Use(m.Groups[2].Value, m.Groups[1].Value == "F" ? ArgumentsAfterKey(code, m.Index + m.Length) : 0);
            // keys chosen by a condition, and keys handed to the dialogs' validation messages
            foreach (Match m in Regex.Matches(code, @"(?:Loc\.([TF])|ShowInvalid|Fail)\([^;()]*?\?\s*""([A-Za-z_]+)""\s*:\s*""([A-Za-z_]+)"""))
            {
                // Both keys of a conditional share the argument count read after the second key.
                var arguments = m.Groups[1].Value == "F" ? ArgumentsAfterKey(code, m.Index + m.Length) : 0;
                Use(m.Groups[2].Value, arguments);
                Use(m.Groups[3].Value, arguments);
            }
            foreach (Match m in Regex.Matches(code, @"(?:ShowInvalid|Fail)\(\s*""([A-Za-z0-9_]+)"""))
                Use(m.Groups[1].Value);
            // Rounding keys returned by expression-bodied members.
            foreach (Match m in Regex.Matches(code, @"=>\s*""(BO_Round[A-Za-z]+)"""))
                Use(m.Groups[1].Value);
        }
        foreach (var file in Sources("*.xaml"))
        {
            var xaml = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(xaml, @"\{(?:loc|inf):Loc\s+([A-Za-z0-9_]+)\}|\{DynamicResource\s+([A-Za-z0-9_]+)\}|Header=""([A-Z][A-Za-z]*_[A-Za-z0-9_]+)"""))
            {
                // Only one of the three alternatives matches, so joining the groups yields the
                // key.
                var key = m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;
                // Names of the form App…Brush are brush resources, not texts.
                if (!Regex.IsMatch(key, "^App.*Brush$")) Use(key);
            }
        }
        foreach (var role in Enum.GetNames<TenantRole>()) Use("Role_" + role);
        foreach (var kind in Enum.GetNames<BonusBookingKind>()) Use("BK_" + kind);
        foreach (var kind in Enum.GetNames<TollKind>()) Use("TK_" + kind);

        // Guards against patterns that silently stop matching anything.
        Assert.True(used.Count > 250, $"only {used.Count} keys found");
        var missing = string.Join(" ", used.Keys.Where(k => !texts.ContainsKey(k)).Order());
        Assert.True(missing.Length == 0, "missing in de.json: " + missing);
        // a placeholder beyond the arguments passed makes string.Format throw
        var overflowing = string.Join(" ", used.Where(u => Regex.Matches(texts[u.Key], @"\{(\d+)").Any(p => int.Parse(p.Groups[1].Value) >= u.Value))
            .Select(u => u.Key).Order());
        // A key used with one argument whose text holds {1} is reported here.
        Assert.True(overflowing.Length == 0, "more placeholders than arguments: " + overflowing);
    }
}
