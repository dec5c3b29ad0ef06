/*
 * Tests NaturalTime's parsing of Chinese quick-add phrases, the due and expiry checks in
 * Model.IsDue and NaturalTime.Expired, TaskImportance levels, and TaskToolRules. Every parse uses
 * the fixed Now, so relative words like 明天 and 周一 always resolve to the same dates.
 */
using System;
using Norvetra;
using Xunit;

public class TaskTimeTests
{
    // Thursday 8 October 2026, 10:00.
    static readonly DateTime Now = new DateTime(2026, 10, 8, 10, 0, 0);

    [Fact]
    public void QuickAddPhraseBecomesATaskThatRemindsAheadOfItsTime()
    {
        // The phrase gives a day, a clock time, a title and a reminder lead of 15 minutes.
        ParsedTime p = NaturalTime.Parse("明天下午3点开会，提前15分钟提醒", Now);
        Assert.Equal("", p.Note);
        Assert.Equal("开会", p.Title);
        Assert.Equal(new DateTime(2026, 10, 9, 15, 0, 0), p.Due);
        // The task as quick-add stores it.
        var task = new Todo { Text = p.Title, Due = p.Due, AllDay = p.AllDay, RemindAt = p.RemindAt, Repeat = p.Repeat };
        // The reminder lead comes off the due time: 15:00 minus 15 minutes is 14:45:00, so one
        // second earlier is not yet due.
        Assert.False(Model.IsDue(task, new DateTime(2026, 10, 9, 14, 44, 59)));
        Assert.True(Model.IsDue(task, new DateTime(2026, 10, 9, 14, 45, 0)));
    }

    [Fact]
    public void ClockAndDatePhrasesFollowPeriodWordsAndRollOverOnlyWithoutADate()
    {
        // Without a date, 9:30 has already passed at 10:00, so it rolls over to tomorrow at 9:30.
        Assert.Equal(Now.Date.AddDays(1).AddHours(9.5), NaturalTime.Parse("9点半晨会", Now).Due);
        // With an explicit 今天 there is no rollover, even though 9:00 is past.
        Assert.Equal(Now.Date.AddHours(9), NaturalTime.Parse("今天9点晨会", Now).Due);
        Assert.Equal(Now.Date.AddDays(1).AddHours(20), NaturalTime.Parse("明晚8点聚餐", Now).Due);
        // 今晚12点 means the midnight that ends today, which is tomorrow at 00:00.
        Assert.Equal(Now.Date.AddDays(1), NaturalTime.Parse("今晚12点睡觉", Now).Due);
        // 中午 turns 1 into 13:00.
        Assert.Equal(Now.Date.AddHours(13), NaturalTime.Parse("中午1点吃饭", Now).Due);
        var week = NaturalTime.Parse("周一10:15汇报", Now);
        // From Thursday 8 October, 周一 means the next Monday, 12 October.
        Assert.Equal(new DateTime(2026, 10, 12, 10, 15, 0), week.Due);
        Assert.Equal("汇报", week.Title);
        // 本周一 means this week's Monday, 5 October, even though it has already passed.
        Assert.Equal(new DateTime(2026, 10, 5), NaturalTime.Parse("本周一交表", Now).Due);
        var today = NaturalTime.Parse("今天交表", Now);
        Assert.True(today.AllDay && today.Today && today.Due == Now.Date && today.Title == "交表");
        // Noon at 5, afternoon at 15 and 30 February are all rejected with a note.
        foreach (var bad in new[] { "中午5点吃饭", "下午15点开会", "2月30日交表" })
        {
            var r = NaturalTime.Parse(bad, Now);
            Assert.False(r.Recognized);
            Assert.NotEqual("", r.Note);
        }
    }

    [Fact]
    public void RelativeRepeatAndReminderPhrasesAreCheckedBeforeTheyStick()
    {
        var soon = NaturalTime.Parse("15分钟后检查报表", Now);
        Assert.Equal(Now.AddMinutes(15), soon.Due);
        Assert.Equal("检查报表", soon.Title);
        // A zero-minute offset is rejected.
        Assert.Equal("时间无效，请点选时间", NaturalTime.Parse("0分钟后检查", Now).Note);

        var daily = NaturalTime.Parse("每天8点打卡", Now);
        Assert.Equal("daily", daily.Repeat);
        // 8:00 has passed at 10:00, so the first daily occurrence is tomorrow at 8:00.
        Assert.Equal(Now.Date.AddDays(1).AddHours(8), daily.Due);
        Assert.Equal("打卡", daily.Title);
        // A repeat without a date or time is rejected.
        Assert.Equal("重复事项需要指定日期或时刻", NaturalTime.Parse("每天喝水", Now).Note);
        var weekly = NaturalTime.Parse("每周一9点例会", Now);
        // The first weekly occurrence is the next Monday, 12 October, at 9:00.
        Assert.True(weekly.Repeat == "weekly" && weekly.Due == new DateTime(2026, 10, 12, 9, 0, 0) && weekly.Title == "例会");

        // 9:00 tomorrow minus half an hour gives a reminder at 8:30 tomorrow.
        Assert.Equal(Now.Date.AddDays(1).AddHours(8.5), NaturalTime.Parse("明天9点开会提前半小时提醒", Now).RemindAt);
        // Without a clock time, or with an oversized lead, the reminder is rejected: the title
        // keeps the whole phrase and RemindAt stays at MinValue.
        foreach (var bad in new[] { "明天开会，提前10分钟提醒", "明天9点开会，提前200小时提醒" })
        {
            var r = NaturalTime.Parse(bad, Now);
            Assert.Equal("请指定截止时刻，再设置提前提醒", r.Note);
            Assert.Equal(bad, r.Title);
            Assert.Equal(DateTime.MinValue, r.RemindAt);
        }
    }

    [Fact]
    public void TimedTaskFiresAndExpiresAtItsMomentAllDayTaskOnlyAfterItsDay()
    {
        DateTime at = Now.Date.AddHours(15);
        var timed = new Todo { Due = at };
        // A timed task is due and expired from its exact moment on.
        Assert.True(Model.IsDue(timed, at));
        Assert.False(NaturalTime.Expired(timed, at.AddSeconds(-1)));
        Assert.True(NaturalTime.Expired(timed, at));
        // Fired or ReminderDisabled stops the task from being due; Done stops it from expiring.
        Assert.False(Model.IsDue(new Todo { Due = at, Fired = true }, at));
        Assert.False(Model.IsDue(new Todo { Due = at, ReminderDisabled = true }, at));
        Assert.False(NaturalTime.Expired(new Todo { Due = at, Done = true }, at));

        var allDay = new Todo { Due = Now.Date, AllDay = true };
        // An all-day task is not due even late on its day.
        Assert.False(Model.IsDue(allDay, Now.Date.AddHours(23)));
        Assert.False(NaturalTime.Expired(allDay, Now.Date.AddHours(23).AddMinutes(59)));
        // It expires only at the midnight after its day.
        Assert.True(NaturalTime.Expired(allDay, Now.Date.AddDays(1)));
    }

    [Fact]
    public void ImportanceReadsNegationsBeforeKeywords()
    {
        // The levels run from 0 to 2. The negation 不重要 and the word 普通 give 0 before any keyword
        // counts.
        Assert.Equal(0, TaskImportance.Predict("不重要，整理桌面"));
        Assert.Equal(0, TaskImportance.Predict("普通事项：去医院复查"));
        Assert.Equal(2, TaskImportance.Predict("非常重要：上线前备份"));
        Assert.Equal(1, TaskImportance.Predict("下午拜访客户"));
        Assert.Equal(0, TaskImportance.Predict("买菜"));
    }

    [Fact]
    public void AiIsOfferedOnlyForExplicitWritingAndToolCalculatorReportsFailure()
    {
        // Only an explicit writing request counts; a phrase that already has an outline or turns
        // AI down does not.
        Assert.True(TaskToolRules.ExplicitAi("写本周周报"));
        Assert.False(TaskToolRules.ExplicitAi("已有提纲，写报告"));
        Assert.False(TaskToolRules.ExplicitAi("不需要AI，写总结"));
        Assert.False(TaskToolRules.ExplicitAi("提交季度报告"));
        double value;
        Assert.True(TaskToolRules.TryCalculate("12.5*4", out value));
        Assert.Equal(50.0, value);
        // Division by zero returns false and sets the value to 0.
        Assert.False(TaskToolRules.TryCalculate("1/0", out value));
        Assert.Equal(0.0, value);
    }
}
