using System.Globalization;
using System.Text.RegularExpressions;

namespace MeasureApi.Services.Api;

/// <summary>
/// Replaces <c>@name</c> with the value of <c>name</c> in the runtime map and <c>@today</c>,
/// <c>@today-2d</c>, <c>@today+1m</c> (units d/w/m/y) with the date <c>yyyy-MM-dd</c> relative to
/// the instant. This host has no @pr_/profile/data store and nothing writes one, so the runtime map
/// (where the pre-request and profile values are copied) is the only source: explicit
/// <c>{profile}…</c>/<c>{data}…</c> tokens and unknown names stay literal, and
/// temporaryExecutionKey (which would select a store partition) changes nothing.
/// </summary>
public class RequestRuntimeVariableInterpolator : IRequestRuntimeVariableInterpolator
{
    // Alternatives in order: explicit store token (left as is), @today with an offset, @name.
    // Names may hold dots and hyphens (oauth2.access_token, org-id); see ResolveName.
    private static readonly Regex Token = new(
        @"\{(?:profile|data)\}@?[A-Za-z_][\w.\-]*" +
        @"|@today(?<sign>[+-])(?<n>\d+)(?<unit>days?|weeks?|months?|years?|[dwmy])(?!\w)" +
        @"|@(?<name>[A-Za-z_][\w.\-]*)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly char[] NameSeparators = ['.', '-'];

    public string Resolve(
        string input,
        DateTimeOffset? instant = null,
        IReadOnlyDictionary<string, string>? runtimeVariables = null,
        string? temporaryExecutionKey = null)
    {
        if (string.IsNullOrEmpty(input))
            return "";

        var today = (instant ?? DateTimeOffset.UtcNow).Date;
        return Token.Replace(input, match =>
        {
            if (match.Groups["n"].Success)
            {
                var amount = int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
                if (match.Groups["sign"].Value == "-") amount = -amount;
                var date = char.ToLowerInvariant(match.Groups["unit"].Value[0]) switch
                {
                    'd' => today.AddDays(amount),
                    'w' => today.AddDays(7 * amount),
                    'm' => today.AddMonths(amount),
                    _ => today.AddYears(amount)
                };
                return FormatDate(date);
            }

            return match.Groups["name"].Success
                ? ResolveName(match.Groups["name"].Value, today, runtimeVariables) ?? match.Value
                : match.Value;
        });
    }

    public Dictionary<string, string> ResolveDictionary(
        IEnumerable<KeyValuePair<string, string>> source,
        DateTimeOffset? instant = null,
        IReadOnlyDictionary<string, string>? runtimeVariables = null,
        string? temporaryExecutionKey = null)
    {
        var result = new Dictionary<string, string>();
        foreach (var (key, value) in source)
        {
            result[key] = Resolve(value, instant, runtimeVariables, temporaryExecutionKey);
        }
        return result;
    }

    /// <summary>
    /// The longest known name wins: for "@user.name." the candidates are "user.name.", "user.name",
    /// "user"; the unmatched rest stays as text after the value. Null when nothing is known.
    /// </summary>
    private static string? ResolveName(string name, DateTime today, IReadOnlyDictionary<string, string>? runtimeVariables)
    {
        for (var end = name.Length; end > 0; end = name.LastIndexOfAny(NameSeparators, end - 1))
        {
            var candidate = name[..end];
            var value = Lookup(candidate, runtimeVariables)
                ?? (candidate.Equals("today", StringComparison.OrdinalIgnoreCase) ? FormatDate(today) : null);
            if (value != null)
                return value + name[end..];
        }
        return null;
    }

    private static string? Lookup(string name, IReadOnlyDictionary<string, string>? runtimeVariables)
    {
        if (runtimeVariables == null)
            return null;
        if (runtimeVariables.TryGetValue(name, out var value))
            return value ?? "";
        var match = runtimeVariables.FirstOrDefault(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase));
        return match.Key != null ? match.Value ?? "" : null;
    }

    private static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
