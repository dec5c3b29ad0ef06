using System;
using System.Collections.Generic;

namespace Norvetra
{
    /// <summary>
    /// A task. Due and RemindAt hold DateTime.MinValue when no time is set; Model.ReminderAt falls
    /// back from RemindAt to Due. Repeat is "none", "daily" or "weekly". A repeated occurrence
    /// carries the first task's Id as SeriesId.
    /// </summary>
    public class Todo
    {
        public string Id = Guid.NewGuid().ToString("N"); public string Text = ""; public string Group = "";
        public DateTime Due = DateTime.MinValue; public DateTime RemindAt = DateTime.MinValue; public bool AllDay;
        public bool Done, Deleted, Pinned, TodayPinned, Fired, ReminderDisabled;
        public string Repeat = "none"; public string SeriesId = "";
        public List<string> AssetIds = new List<string>();
    }
    /// <summary>
    /// A panel's saved place and look. FoldX and FoldY stay NaN until the panel has a folded
    /// anchor of its own. The UseGlobal* switches make the panel follow the values in State.
    /// </summary>
    public class Placement
    {
        public string Key = ""; public double X, Y, W, H; public bool Visible = true, Folded, AutoHeight = true;
        public double FoldX = double.NaN, FoldY = double.NaN, FoldW = 210, FoldH = 66; public string FoldStyle = "bar";
        public string ColumnGroup = ""; public double CapInset;
        public string View = "small", SortMode = "名称", DocumentFilter = "全部", OpenDirection = "auto";
        public List<string> PinnedFiles = new List<string>(); public List<string> ManualFiles = new List<string>();
        public double Opacity = 0.78; public string Color = "#FAFCF9", TextColor = "#28372E"; public bool ReadabilityBacking = true; public double TextBackingOpacity = 0.65;
        public bool UseGlobalOpacity = true, UseGlobalSurfaceColor = true, UseGlobalTextColor = true, UseGlobalReadability = true, UseGlobalTextBacking = true;
        public double OverviewBaseHeight, OverviewCreateHeight, OverviewEmptyHeight, OverviewFocusHeight, OverviewTimerHeight;
        public bool OverviewManualSize, OverviewPinned; public string OverviewDetail = "";
        public double PlanContentsWidth, PlanContentsHeight;
        public string ToolTaskId = ""; public string Question; public int ScanMin = 1;
    }
    public class Assignment { public string Path = "", Group = ""; }
    public class GroupLabel { public string Key = "", Name = ""; }
    public class AiShortcut { public string Name = "", Url = ""; }
    /// <summary>
    /// A saved layout: the cloned placements together with the global look at saving time.
    /// </summary>
    public class LayoutPreset
    {
        public string Name = ""; public List<Placement> Panels = new List<Placement>();
        public double Opacity = 0.78; public string TextColor = "#28372E"; public bool ReadabilityBacking = true;
        public string BaseAppearance = "light"; public string BaseSurfaceColor = "#FAFCF9"; public string DisplayDensity = "comfortable";
    }
    public class OpenEvent { public string AssetId = ""; }
    /// <summary>
    /// The unsent input of a tool panel, keyed by tool and context. Date is MinValue until chosen.
    /// </summary>
    public class ToolDraft
    {
        public string Key = ""; public bool Initialized;
        public string Location = "", City = "", Input = "", Platform = "";
        public DateTime Date = DateTime.MinValue;
    }
    /// <summary>
    /// The Win32 POINT filled by GetCursorPos.
    /// </summary>
    public struct AttachmentPoint { public int X; public int Y; }
}
