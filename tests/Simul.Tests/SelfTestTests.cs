using System.Text.Json;
using Simul.Core;

namespace Simul.Tests;

public class SelfTestTests
{
    [Fact]
    public void EveryCheckPasses()
    {
        using var report = JsonDocument.Parse(SelfTestRunner.RunJson());
        var failed = report.RootElement.GetProperty("checks").EnumerateObject().Where(c => !c.Value.GetProperty("passed").GetBoolean()).Select(c => c.Name);
        Assert.Empty(failed);
        Assert.True(SelfTestRunner.AllPassed);
    }
}
