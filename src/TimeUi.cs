using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Norvetra
{
public class ParsedTime
{
    public DateTime Due = DateTime.MinValue;
    public bool AllDay;
    public bool Today;
    public string Title;
    public string Note = "";
    public string Repeat = "none";
    public DateTime RemindAt = DateTime.MinValue;
    /// <summary>
    /// True once a due time has been set, or when the parsed date is today.
    /// </summary>
    public bool Recognized
    {
        get { return Due != DateTime.MinValue || Today; }
    }
}

public static class NaturalTime
{
    /// <summary>
    /// Matches one to three Arabic digits or Chinese numerals. The regexes below inline the same
    /// text.
    /// </summary>
    const string Number = "(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3})";
    // Preserve a single Chinese digit such as 三 as 3.
    public static int Chinese(string value)
    {
        int digit;
        if (Int32.TryParse(value, out digit)) return digit;
        value = value.Replace('两', '二').Replace('〇', '零');
        string digits = "零一二三四五六七八九";
        // Text it cannot read gives -1. "十" gives 10, "十五" 15, "二十" 20 and "二十三" 23, while "二三"
        // gives -1. Callers' range checks turn -1 into an error note.
        int ten = value.IndexOf('十');
        if (ten >= 0)
        {
            int tens = ten == 0 ? 1 : digits.IndexOf(value[0]);
            int ones = ten == value.Length - 1 ? 0 : digits.IndexOf(value[ten + 1]);
            return tens >= 0 && ones >= 0 ? tens * 10 + ones : -1;
        }
        return value.Length == 1 ? digits.IndexOf(value[0]) : -1;
    }

    // A date phrase cannot make the whole title empty. When it is the only text, keep the title.
    static string Clean(string text, int start, int length)
    {
        // Only a phrase at the very start or end is removed. "明天开会" becomes "开会", but "我明天去开会"
        // keeps its full text. Listed punctuation is trimmed from both ends.
        if (start != 0 && start + length != text.Length) return text;
        string title = text.Remove(start, length)
            .Trim(new[] {' ', '，', ',', '。', '；', ';'});
        return title.Length == 0 ? text : title;
    }

    public static ParsedTime Parse(string text, DateTime now)
    {
        string input = text ?? "";
        string work = input;
        string repeat = "none";
        // A leading recurrence is stored as a code.
        // Before a weekday (每周一) only 每 is taken, so the date parser still reads 周一.
        var recurring = Regex.Match(work, @"^(每天|每日|每(?=周[一二三四五六日天])|每周)\s*");
        if (recurring.Success)
        {
            // The lookahead branch comes before 每周, so "每周一9点" takes only 每 and still counts as
            // weekly. "每周开会" takes 每周 instead.
            repeat = recurring.Value.Trim() == "每周" || recurring.Value.Trim() == "每" ? "weekly" : "daily";
            work = work.Substring(recurring.Length);
        }
        // A separate reminder preference must follow the deadline, so that a time like 4点 is not mistaken for a reminder.
        Match reminder = Regex.Match(work, @"[，,；;\s]*提前(?<n>(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3})|半)\s*(?<u>分钟|小时)提醒[。\s]*$");
        double remindMinutes = 0;
        if (reminder.Success)
        {
            double n = reminder.Groups["n"].Value == "半" ? 0.5 : Chinese(reminder.Groups["n"].Value);
            // 提前半小时提醒 gives 30 minutes and 提前15分钟提醒 gives 15.
            remindMinutes = n * (reminder.Groups["u"].Value == "小时" ? 60 : 1);
            work = work.Substring(0, reminder.Index);
        }
        var result = ParseBasic(work, now);
        result.Repeat = repeat;
        if (reminder.Success) {
            // A reminder needs a positive offset of at most 7 days (10080 minutes) and a clock
            // deadline. Otherwise Note is set and the title reverts to the whole input. For
            // example, 明天下午3点交报告，提前15分钟提醒 gives a due time of tomorrow 15:00 and a reminder at
            // 14:45.
            if (remindMinutes <= 0 || remindMinutes > 7*24*60 || result.Due == DateTime.MinValue || result.AllDay) {
                result.Note = "请指定截止时刻，再设置提前提醒";
                result.Title = input;
            }
            else result.RemindAt = result.Due.AddMinutes(-remindMinutes);
        }
        if (repeat != "none" && result.Due == DateTime.MinValue) result.Note = "重复事项需要指定日期或时刻";
        return result;
    }

    static ParsedTime ParseBasic(string text, DateTime now)
    {
        var result = new ParsedTime { Title = text ?? "" };
        if (text == null || text.Trim().Length == 0) return result;
        // A relative offset wins over any date or time words and returns at once, so 3小时后 adds 180
        // minutes to now. The 1440 limit applies to the count whatever the unit.
        Match relative = Regex.Match(text, @"(?<n>(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3})|半)\s*(?<u>分钟|小时|天)(?:之)?后");
        if (relative.Success)
        {
            double n = relative.Groups["n"].Value == "半" ? 0.5 : Chinese(relative.Groups["n"].Value);
            if (n <= 0 || n > 1440) { result.Note = "时间无效，请点选时间"; return result; }
            double m = n * (relative.Groups["u"].Value == "小时" ? 60 : relative.Groups["u"].Value == "天" ? 1440 : 1);
            result.Due = now.AddMinutes(m);
            result.Title = Clean(text, relative.Index, relative.Length);
            return result;
        }

        DateTime date = now.Date;
        bool explicitDate = false;
        int start = -1, end = -1;
        // The first matching phrase in the text is used. Month-day dates always take the current
        // year, so an impossible date such as 2月30日 throws and becomes a note.
        Match day = Regex.Match(text, @"今天|明天|后天|明早|明晚|今早|今晚|(?<month>(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3}))月(?<day>(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3}))(?:日|号)|(?<week>下周|本周|周|星期)(?<weekday>[一二三四五六日天])");
        if (day.Success)
        {
            explicitDate = true;
            start = day.Index; end = day.Index + day.Length;
            if (day.Value == "明天" || day.Value == "明早" || day.Value == "明晚") date = date.AddDays(1);
            else if (day.Value == "后天") date = date.AddDays(2);
            else if (day.Groups["month"].Success) {
                int month = Chinese(day.Groups["month"].Value), value = Chinese(day.Groups["day"].Value);
                try { date = new DateTime(now.Year, month, value); } catch { result.Note = "日期无效，请点选时间"; return result; }
            } else if (day.Groups["weekday"].Success) {
                // 日 and 天 both mean Sunday, so index 7 is folded to 6.
                int target = "一二三四五六日天".IndexOf(day.Groups["weekday"].Value[0]); if (target == 7) target = 6;
                // Maps DayOfWeek, where Sunday is 0, to Monday 0 through Sunday 6. On a Wednesday
                // (index 2), 周一 gives -2 and moves to next Monday (+5), 本周一 stays two days back,
                // 下周三 lands 7 days ahead, and a plain 周三 means today.
                int current = ((int)now.DayOfWeek + 6) % 7;
                int delta = target - current;
                if (day.Groups["week"].Value == "下周") delta += 7;
                else if (day.Groups["week"].Value != "本周" && delta < 0) delta += 7;
                date = date.AddDays(delta);
            }
        }

        // Accepts forms such as 9:30, 9点半, 9点一刻, 9点15分 or 九点. A bare number with no colon, 点 or 时
        // does not count as a time.
        Match time = Regex.Match(text, @"(?<period>凌晨|早上|上午|中午|下午|傍晚|晚上|晚间|晚)?\s*(?<hour>(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3}))\s*(?:[:：](?<colon>[0-9]{2})|[点时](?:(?<half>半)|(?<quarter>一刻|三刻)|(?<minute>(?:[0-9]{1,3}|[零〇一二两三四五六七八九十]{1,3}))分?)?)");
        if (time.Success)
        {
            int hour = Chinese(time.Groups["hour"].Value);
            int minute = time.Groups["half"].Success ? 30 : time.Groups["quarter"].Value == "一刻" ? 15 : time.Groups["quarter"].Value == "三刻" ? 45 :
                time.Groups["colon"].Success ? Chinese(time.Groups["colon"].Value) : time.Groups["minute"].Success ? Chinese(time.Groups["minute"].Value) : 0;
            string period = time.Groups["period"].Value;
            // 今晚 and 明晚, or 今早 and 明早, supply the period when none is written.
            if (period == "" && day.Success)
            {
                if (day.Value == "明晚" || day.Value == "今晚") period = "晚上";
                if (day.Value == "明早" || day.Value == "今早") period = "早上";
            }
            if (hour < 0 || hour > 23 || minute < 0 || minute > 59 || (period != "" && hour > 12)) { result.Note = "时间无效，请点选时间"; return result; }
            // 下午3点 becomes 15:00; 晚上12点 is the midnight that ends the day.
            if ((period == "下午" || period == "傍晚") && hour < 12 || (period == "晚上" || period == "晚间" || period == "晚") && hour <= 12) hour += 12;
            // 中午1点 to 3点 become 13:00 to 15:00, 中午11点 and 12点 stay as written, and any other noon
            // hour is rejected. 凌晨12点 becomes 0:00.
            if (period == "中午" && hour >= 1 && hour <= 3) hour += 12;
            else if (period == "中午" && hour < 11) { result.Note = "中午时间不明确，请点选时间"; return result; }
            if (period == "凌晨" && hour == 12) hour = 0;
            result.Due = date.AddHours(hour).AddMinutes(minute);
            // A clock-only expression that is already past moves to the next day. A contextual date must be preserved.
            if (!explicitDate && result.Due < now) result.Due = result.Due.AddDays(1);
            int index = time.Index, close = time.Index + time.Length;
            // Remove one continuous phrase, including combinations like Monday 10:15, while keeping unrelated later clauses.
            if (start < 0) { start = index; end = close; }
            else if (index <= end + 2) { start = Math.Min(start, index); end = Math.Max(end, close); }
            else { start = index; end = close; }
            result.Title = Clean(text, start, end - start);
        }
        else if (explicitDate)
        {
            // A date without a time gives midnight of that date, flagged as all-day, with Today
            // set when the date is the current one.
            result.Due = date;
            result.AllDay = true;
            result.Today = date == now.Date;
            result.Title = Clean(text, start, end - start);
        }
        return result;
    }

    public static bool Expired(Todo task, DateTime now)
    {
        // All-day tasks expire only once their date has passed. Timed tasks expire at the due
        // moment itself.
        return !task.Done && !task.Deleted && task.Due != DateTime.MinValue && (task.AllDay ? task.Due.Date < now.Date : task.Due <= now);
    }
    public static bool Urgent(Todo task, DateTime now)
    {
        // Urgent means an unfinished, timed task that is due after now but within the next 30
        // minutes.
        return !task.Done && !task.Deleted && !task.AllDay && task.Due > now && task.Due <= now.AddMinutes(30);
    }
    public static string Describe(DateTime due, bool allDay)
    {
        if (due == DateTime.MinValue) return "不设提醒";
        // All-day dates show the date only, and timed ones show the date with a 24-hour clock.
        return due.ToString(allDay ? "M月d日 · 日期，无提醒" : "M月d日 HH:mm");
    }
}
}
