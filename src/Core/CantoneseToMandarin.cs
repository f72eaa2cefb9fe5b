/*
 * Rewrites Cantonese transcription text toward Mandarin wording in simplified characters by
 * ordered string replacement. Convert normalizes whitespace and applies a built-in
 * traditional-to-simplified table. It then applies three rule lists that are read once from an
 * embedded resource: phrases, single characters and cleanup. Those lists come from tuple literals
 * in the resource, which are split into sections by their declaration markers and parsed with a
 * generated regex.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Simul.Core;

public static partial class CantoneseToMandarin
{
    /// <summary>
    /// Rules load on the first use of Convert or RuleCounts. In this thread-safe mode a failure in
    /// LoadRules is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<RuleSet> Rules = new(LoadRules, isThreadSafe: true);
    /// <summary>
    /// Reading this also triggers the one-time rule load.
    /// </summary>
    public static (int Phrases, int SingleCharacters, int Cleanup) RuleCounts => (Rules.Value.Phrases.Count, Rules.Value.SingleCharacters.Count, Rules.Value.Cleanup.Count);

    public static string Convert(string raw)
    {
        // Null, empty or all-whitespace input gives an empty string rather than null.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Newlines become spaces and each whitespace run collapses to one space, so "a\n  b "
        // becomes "a b".
        var text = WhitespaceRegex().Replace(raw.Replace('\n', ' '), " ").Trim();
        // The fallback runs before the rule lists so that rules written in simplified characters
        // also match input recognized in traditional script. Each pass rewrites the whole string,
        // so later replacements see earlier output.
        foreach (var (source, target) in TraditionalFallback)
            text = text.Replace(source, target, StringComparison.Ordinal);
        // Phrases run first and longest-first, as sorted in LoadRules, so a long phrase is
        // replaced before a shorter rule can split it.
        foreach (var (source, target) in Rules.Value.Phrases) text = text.Replace(source, target, StringComparison.Ordinal);
        foreach (var (source, target) in Rules.Value.SingleCharacters) text = text.Replace(source, target, StringComparison.Ordinal);
        // Cleanup rules run last and see the fully converted text.
        foreach (var (source, target) in Rules.Value.Cleanup) text = text.Replace(source, target, StringComparison.Ordinal);
        return text;
    }

    private static RuleSet LoadRules()
    {
        // The name must match the embedded resource's manifest name exactly, or an
        // InvalidOperationException is thrown.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Simul.CantoneseRules.swift") ?? throw new InvalidOperationException("Embedded Cantonese rules are missing.");
        using var reader = new StreamReader(stream);
        var source = reader.ReadToEnd();
        // Sections are cut between consecutive declaration markers, so the resource must declare
        // phrases, then single characters, then cleanup. Only the phrase list is re-sorted, by
        // descending source length.
        return new(
            ParseSection(source, "private static let phraseRules", "private static let singleCharRules").OrderByDescending(x => x.Source.Length).ToList(),
            ParseSection(source, "private static let singleCharRules", "private static let postCleanupRules"),
            ParseSection(source, "private static let postCleanupRules", null));
    }

    private static List<(string Source, string Target)> ParseSection(string source, string startMarker, string? endMarker)
    {
        var start = source.IndexOf(startMarker, StringComparison.Ordinal);
        if (start < 0) throw new InvalidDataException($"Rule section {startMarker} was not found.");
        // The end marker is searched only after the start marker. If it is absent, the section
        // runs to the end of the source.
        var end = endMarker is null ? source.Length : source.IndexOf(endMarker, start + startMarker.Length, StringComparison.Ordinal);
        if (end < 0) end = source.Length;
        var rules = new List<(string Source, string Target)>();
        // Each match of a ("x", "y") pair yields one rule in file order, and text between pairs is
        // ignored.
        foreach (Match match in SwiftPairRegex().Matches(source[start..end])) rules.Add((Unescape(match.Groups[1].Value), Unescape(match.Groups[2].Value)));
        return rules;
    }

    /// <summary>
    /// Turns the escaped quotes and backslashes captured by the pair regex back into plain
    /// characters.
    /// </summary>
    private static string Unescape(string value) => value.Replace("\\\"", "\"").Replace("\\\\", "\\");

    /// <summary>
    /// Captures two quoted strings inside parentheses, separated by a comma and optional
    /// whitespace. A backslash plus any character counts as one unit, so escaped quotes do not end
    /// a string.
    /// </summary>
    [GeneratedRegex("\\(\\\"((?:\\\\.|[^\\\"])*)\\\"\\s*,\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"\\)")]
    private static partial Regex SwiftPairRegex();
    [GeneratedRegex(@"\s+")] private static partial Regex WhitespaceRegex();

    private sealed record RuleSet(List<(string Source, string Target)> Phrases, List<(string Source, string Target)> SingleCharacters, List<(string Source, string Target)> Cleanup);
    /// <summary>
    /// Pairs are applied in array order. Multi-character entries such as 時間 come before 時 and 間.
    /// </summary>
    private static readonly (string Source, string Target)[] TraditionalFallback =
    [
        ("係","系"),("諗","谂"),("傾","倾"),("講","讲"),("聽","听"),("識","识"),("點","点"),("邊","边"),("時間","时间"),("問題","问题"),("辦法","办法"),
        ("電話","电话"),("謝","谢"),("對","对"),("緊","紧"),("記","记"),("夠","够"),("閒","闲"),("謂","谓"),("頂","顶"),("買","买"),("鐘","钟"),
        ("鍾","钟"),("樣","样"),("貴","贵"),("錢","钱"),("錯","错"),("飲","饮"),("開","开"),("學","学"),("過","过"),("發","发"),("夢","梦"),("覺","觉"),
        ("涼","凉"),("幫","帮"),("試","试"),("問","问"),("剛","刚"),("間","间"),("尋","寻"),("細","细"),("爺","爷"),("媽","妈"),("車","车"),
        ("櫃","柜"),("氣","气"),("銀","银"),("鎖","锁"),("靚","靓"),("慘","惨"),("驚","惊"),("凍","冻"),("幾","几"),("時","时"),("樓","楼"),
        ("單","单"),("愛","爱"),("書","书"),("糧","粮"),("蝕","蚀"),("遲","迟"),("遠","远"),("膽","胆"),("擔","担"),("曬","晒"),("這","这"),
        ("們","们"),("話","话"),("來","来"),("讓","让"),("與","与"),("個","个"),("為","为"),("無","无"),("還","还"),("後","后"),("裡","里"),
        ("麼","么"),("會","会"),("說","说"),("從","从"),("處","处"),("業","业"),("門","门"),("見","见"),("風","风"),("頭","头")
    ];
}
