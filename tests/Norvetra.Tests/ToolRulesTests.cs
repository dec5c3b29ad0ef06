/*
 * Tests for several small tools: an expression calculator, a budget reader and tool recommender,
 * the builder and parser for chat completion requests, a guard on file moves inside running sync
 * folders, a stopwatch and countdown driven by an injected clock, and a panel layout planner.
 */
using System;
using System.IO;
using System.Windows;
using Norvetra;
using Xunit;

/// <summary>
/// Tests in this collection share CloudBoundary's static roots and override, so xUnit never runs
/// them in parallel with each other.
/// </summary>
[Collection("CloudBoundary")]
public class ToolRulesTests
{
    [Fact]
    public void CalculatorEvaluatesPrecedencePercentAndRejectsBadInput()
    {
        decimal value; string error;
        // Precedence and percent: 3*4 = 12, 50% = 0.5 and 0.5*8 = 4, so 2 + 12 - 4 = 10.
        Assert.True(LocalCalculator.Try("2+3*4-50%*8", out value, out error));
        Assert.Equal(10m, value);
        Assert.False(LocalCalculator.Try("1/0", out value, out error));
        Assert.Equal("不能除以零", error);
        Assert.False(LocalCalculator.Try("3 4", out value, out error));
        Assert.False(LocalCalculator.Try("1.2.3", out value, out error));
    }

    [Fact]
    public void BudgetNeedsMatchingUnitsAndRecommendationFollowsText()
    {
        TaskBudget budget;
        Assert.True(TaskToolRules.Budget("买3公斤牛肉，45元一公斤", out budget));
        Assert.Equal("3 × 45 = 135 元", budget.Describe());
        // A quantity in jin against a price per kilogram is a unit mismatch, and a negated
        // purchase is not a budget, so both return false.
        Assert.False(TaskToolRules.Budget("买3斤牛肉，45元一公斤", out budget));
        Assert.False(TaskToolRules.Budget("不买3个，每个5元", out budget));
        Assert.Contains("计算器", TaskToolRules.Recommend("买3个苹果，每个5元"));
        Assert.Contains("地图", TaskToolRules.Recommend("下午去机场接人"));
    }

    [Fact]
    public void AiRequestGoesOnlyToTheOneHttpsHost()
    {
        string host = "https://api.deepseek.com";
        Assert.Equal(host + "/chat/completions", AiClient.Request(host, "k", "m", "p").RequestUri.ToString());
        // Plain http, an explicit port, user info and any other host each throw
        // InvalidOperationException instead of returning a request.
        foreach (var bad in new[] { "http://api.deepseek.com", host + ":8443", "https://user@api.deepseek.com", "https://example.com" })
            Assert.Throws<InvalidOperationException>(() => AiClient.Request(bad, "k", "m", "p"));
    }

    [Fact]
    public void AiReplyIsReadOrRejected()
    {
        Assert.Equal("好", AiClient.Parse("{\"choices\":[{\"message\":{\"content\":\"好\"}}]}"));
        Assert.ThrowsAny<Exception>(() => AiClient.Parse("{\"choices\":[]}"));
        Assert.ThrowsAny<Exception>(() => AiClient.Parse("{\"error\":\"x\"}"));
    }

    [Fact]
    public void CloudBoundaryRefusesMovesUnderARunningSyncRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "nv-cloud-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(root, "a.txt");
        Directory.CreateDirectory(root); File.WriteAllText(file, "x");
        CloudBoundary.TestRoots(new[] { root });
        // Forcing the sync check to report a running client makes the move under the root throw;
        // the finally block clears the override and the test roots so later tests see the
        // defaults.
        CloudBoundary.SyncRunningOverride = () => true;
        try
        {
            Assert.Throws<IOException>(() => CloudBoundary.RequireMove(file, Path.Combine(Path.GetTempPath(), "b.txt"), false));
            CloudBoundary.SyncRunningOverride = () => false;
            CloudBoundary.RequireMove(file, Path.Combine(Path.GetTempPath(), "b.txt"), false);
        }
        finally { CloudBoundary.SyncRunningOverride = null; CloudBoundary.TestRoots(null); Directory.Delete(root, true); }
    }

    [Fact]
    public void TimingSessionStopwatchAndCountdown()
    {
        double now = 0;
        var session = new TimingSession(() => now);
        // The clock is a captured variable: the watch runs from 0 to 5, so Elapsed stays 5 at time
        // 9.
        session.ToggleWatch(); now = 5; session.ToggleWatch(); now = 9;
        Assert.Equal(5, session.Elapsed);
        // A countdown of 10 starts at 9 and pauses at 13, leaving 6; time spent paused until 100
        // does not count.
        session.StartCount(10); now = 13; session.ToggleCount(); now = 100;
        Assert.Equal(6, session.Remaining);
        session.ToggleCount(); now = 106;
        // Resumed at 100, it reaches zero at 106, and Tick reports completion true once, then
        // false.
        Assert.True(session.Tick());
        Assert.False(session.Tick());
        Assert.True(session.Completed);
    }

    [Fact]
    public void LayoutPlannerKeepsPanelsInsideTheWorkAreaWithoutOverlap()
    {
        var area = new Rect(0, 0, 1920, 1040);
        // Nine file slots with all flags false; only visible slots join the clock, weather and
        // task panels in the bounds and overlap check.
        var layout = LayoutPlanner.Plan(area, new bool[9], false);
        var all = new System.Collections.Generic.List<Rect> { layout.Clock.Bounds, layout.Weather.Bounds, layout.Tasks.Bounds };
        foreach (var slot in layout.Files) if (slot.Visible) all.Add(slot.Bounds);
        Assert.Equal(9, layout.Files.Count);
        Assert.True(LayoutPlanner.Valid(area, all));
    }
}
