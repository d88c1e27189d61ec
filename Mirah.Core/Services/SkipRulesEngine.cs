using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Serilog;

namespace Mirah.Core.Services;

/// <summary>
/// Decides which paths are not mirrored, from the rules in the <c>.mirahignore</c> file at the
/// source root: one pattern a line, <c>*</c> and <c>?</c> as wildcards, a trailing <c>/</c> for
/// folders only, and a <c>/</c> inside a pattern to match the path from the root.
/// </summary>
public class SkipRulesEngine
{
    /// <summary>The name of the rule file at the source root.</summary>
    private const string RulesFileName = ".mirahignore";

    private readonly ConcurrentDictionary<string, (DateTime WrittenAt, List<SkipRule> Rules)> _rulesByRoot = new();

    /// <summary>
    /// Tells whether a path is skipped. A path is skipped when it or one of its parent folders
    /// matches a rule.
    /// </summary>
    /// <param name="relativePath">The path relative to the source root; a trailing separator marks a folder.</param>
    /// <param name="sourceRoot">The source root, where the rule file is read.</param>
    public bool ShouldSkip(string relativePath, string sourceRoot)
    {
        var rules = GetRules(sourceRoot);
        if (rules.Count == 0)
        {
            return false;
        }

        var normalized = relativePath.Replace('\\', '/');
        var isFolder = normalized.EndsWith('/');
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);

        for (var i = 0; i < segments.Length; i++)
        {
            var segmentIsFolder = isFolder || i < segments.Length - 1;
            var pathFromRoot = string.Join('/', segments, 0, i + 1);
            foreach (var rule in rules)
            {
                if (rule.FoldersOnly && !segmentIsFolder)
                {
                    continue;
                }

                if (rule.Pattern.IsMatch(rule.FromRoot ? pathFromRoot : segments[i]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private List<SkipRule> GetRules(string sourceRoot)
    {
        var file = Path.Combine(sourceRoot, RulesFileName);
        // A missing file reads as the minimum time, so rules are read again once it appears.
        var writtenAt = File.GetLastWriteTimeUtc(file);
        if (_rulesByRoot.TryGetValue(sourceRoot, out var cached) && cached.WrittenAt == writtenAt)
        {
            return cached.Rules;
        }

        var rules = new List<SkipRule>();
        try
        {
            if (File.Exists(file))
            {
                rules.AddRange(File.ReadAllLines(file)
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0 && !line.StartsWith('#'))
                    .Select(SkipRule.Parse));
            }
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "Failed to read skip rules from {File}", file);
        }

        _rulesByRoot[sourceRoot] = (writtenAt, rules);
        return rules;
    }

    private sealed record SkipRule(Regex Pattern, bool FoldersOnly, bool FromRoot)
    {
        public static SkipRule Parse(string line)
        {
            var pattern = line.Replace('\\', '/');
            var foldersOnly = pattern.EndsWith('/');
            pattern = pattern.TrimEnd('/');
            var fromRoot = pattern.Contains('/');
            pattern = pattern.TrimStart('/');

            var regex = "^" + Regex.Escape(pattern).Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$";
            return new SkipRule(new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), foldersOnly, fromRoot);
        }
    }
}
