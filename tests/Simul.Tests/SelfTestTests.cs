/*
 * Parses the self-test JSON report and requires every entry under "checks" to pass, AllPassed to
 * agree, and the cantonese_to_mandarin check to list three rules, each with a positive count.
 */
using System.Text.Json;
using Simul.Core;

namespace Simul.Tests;

public class SelfTestTests
{
    [Fact]
    public void EveryCheckPasses()
    {
        using var report = JsonDocument.Parse(SelfTestRunner.RunJson());
        var checks = report.RootElement.GetProperty("checks");
        var failed = checks.EnumerateObject().Where(c => !c.Value.GetProperty("passed").GetBoolean()).Select(c => c.Name);
        Assert.Empty(failed);
        Assert.True(SelfTestRunner.AllPassed);
        var rules = checks.GetProperty("cantonese_to_mandarin").GetProperty("rules").EnumerateObject().Select(r => r.Value.GetInt32()).ToList();
        Assert.Equal(3, rules.Count);
        Assert.All(rules, count => Assert.True(count > 0));
    }
}
