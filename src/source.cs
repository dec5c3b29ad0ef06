/*
 * Holds the app's saved settings and data in State, which Model writes and reads as XML, plus
 * helpers that filter and label found files for recovery. Entry describes one file-system item,
 * and its display name drops a trailing ".lnk". Model sorts paths into fixed groups by extension,
 * snaps a rectangle to screen and neighbour edges, and deep-copies layouts. Write saves through a
 * temporary file and keeps the previous file as ".bak". ReadRecoverable falls back to that ".bak"
 * when the main file cannot be read, and IsDue decides when a task reminder fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using SDW = System.Drawing;
using WF = System.Windows.Forms;

namespace Norvetra
{
    /// <summary>
    /// XmlSerializer builds the object with its default constructor and then sets only the elements
    /// it finds, so each initializer here is the value an older or partial file ends up with.
    /// </summary>
    public class State
    {
        public string FileMode = "stored"; public bool HideDesktopIcons = true;
        public bool HoverExpandPartitions; public List<DesktopIconPosition> DesktopIconPositions = new List<DesktopIconPosition>();
        public int DesktopLayerVersion; public List<ToolDraft> ToolDrafts = new List<ToolDraft>();
        public int AiShortcutsVersion; public bool FollowSystemTheme; public bool UsageStatisticsEnabled; public int UsageConsentVersion;
        public int StartupPreferenceVersion; public int AutomaticPreferenceVersion; public int NoticeVersion;
        public string HomeWeatherCity = ""; public bool LocalSuggestions; public string DefaultExternalMap = "高德";
        public string DefaultExternalAiUrl = ""; public List<AiShortcut> AiShortcuts = new List<AiShortcut>();
        public List<OpenEvent> OpenEvents = new List<OpenEvent>(); public int WeatherCityIndex; public bool SessionActive = false;
        public List<Asset> Assets = new List<Asset>(); public List<Theme> Themes = new List<Theme>(); public List<Assignment> Exclusions = new List<Assignment>();
        public List<string> HiddenGroups = new List<string>();
        public int DesignVersion; public List<string> TaskOrder = new List<string>(); public List<string> PlanPartitionOrder = new List<string>();
        public string TaskFilter = "今天"; public bool Locked; public string City = ""; public bool ClockSeconds; public bool Clock12; public string TaskDraft = "";
        public string TaskDomainFilter = "全部"; public List<GroupLabel> GroupLabels = new List<GroupLabel>(); public List<PlanDetail> PlanDetails = new List<PlanDetail>();
        public string BaseAppearance = "light"; public string BaseSurfaceColor = "#FAFCF9"; public string DisplayDensity = "comfortable"; public bool StartWithWindows = true;
        public string SearchShortcut = "none"; public List<MembershipStamp> KnownMemberships = new List<MembershipStamp>();
        public List<MembershipStamp> NewMemberships = new List<MembershipStamp>(); public List<string> IgnoredCandidates = new List<string>();
        public List<UseRecord> Uses = new List<UseRecord>(); public string AIModel = "deepseek-flash";
        public string AIEndpoint = "https://api.deepseek.com"; public string AIKey = "";
        public List<WeatherCity> WeatherCities = new List<WeatherCity>(); public string ClockPage = "clock"; public int OverviewVersion = 0; public string OverviewLayout = ""; public int ThemeQuestionIndex;
        public List<LayoutPreset> LayoutPresets = new List<LayoutPreset>(); public double Latitude; public double Longitude;
        public double SurfaceOpacity=0.78; public string TextColor="#28372E"; public bool ReadabilityBacking=true; public double TextBackingOpacity=0.65;
        public bool Automatic=true, LiveSort=true, LiveCollect=true;
        public string Vault=""; public string ClockStyle="analog";
        public List<Placement> Layout = new List<Placement>(); public List<Assignment> Assignments = new List<Assignment>(); public List<Todo> Tasks = new List<Todo>();
        public string RecoverySearchText = ""; public string CurrentWallpaper = "";
        // What the older missing-files window (DesktopApp.CreateMissingFilesWindow) shows: the files
        // not at their recorded place that still have a copy somewhere or a recovery backup.
        internal IEnumerable<FoundManagedFile> RecoveryDisplayResults(FoundManagedFile[] found) { return found.Where(f => !f.ExpectedLocationAvailable && (f.Locations.Count > 0 || f.CanRestore)).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase); }
        /// <summary>
        /// A null or blank query, after trimming, matches every entry. Otherwise the match is a
        /// case-insensitive substring of the name or of any location path: " report " finds "Q3
        /// Report.docx" and also a file stored under "D:\Reports\".
        /// </summary>
        internal FoundManagedFile[] FilterRecoveryResults(List<FoundManagedFile> entries, string text)
        {
            text = (text ?? "").Trim();
            return entries.Where(f => text.Length == 0 || f.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || f.Locations.Any(l => l.Path.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        }
        internal string RecoveryLocationLabel(FoundManagedFile item, FoundManagedFile location) { return location.Kind; }
        // Whatever stands at the original place is moved aside, so the backup can be restored there.
        internal bool RecoveryShowsMove(FoundManagedFile item, FoundManagedFile location) { return item.CanRestore && location.Kind == "原位置"; }
        // A copy outside the vault can be put into the documents folder and collected from there.
        internal bool RecoveryShowsCollect(FoundManagedFile item, FoundManagedFile location) { return location.Kind != "收纳记录" && !StorageEngine.Within(location.Path, Vault); }
    }
    public class Entry { public string Path, Name, Type; public long Size; public DateTime Modified; public bool Directory;
        /// <summary>
        /// Directories and names of four characters or fewer are returned as they are, so a file
        /// named just ".lnk" keeps its name. "Notes.LNK" becomes "Notes", because the suffix test
        /// ignores case.
        /// </summary>
        public string DisplayName { get { return Directory || Name == null || Name.Length <= 4 || !Name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? Name : Name.Substring(0, Name.Length - 4); } } }

    public static class Model
    {
        /// <summary>
        /// Classify returns groups by index: 0 for documents, 1 for images, 2 for launchers, 3 as
        /// the fallback and 4 for folders. Reordering this array changes what every caller gets.
        /// </summary>
        public static readonly string[] Groups = {"工作文档","图片与灵感","常用应用","临时收纳","文件夹"};
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool MoveFileEx(string source, string destination, int flags);
        /// <summary>
        /// Folders are tested first, so a folder named "a.pdf" still counts as a folder. Extensions
        /// are lowercased before matching: "Scan.PNG" goes to group 1. A path with no extension
        /// gives an empty string and falls to group 3.
        /// </summary>
        public static string Classify(string path)
        {
            if (Directory.Exists(path)) return Groups[4];
            string x = Path.GetExtension(path).ToLowerInvariant();
            if (new[]{".doc",".docx",".xls",".xlsx",".ppt",".pptx",".pptm",".xlsm",".xlsb",".docm",".rtf",".pdf",".txt",".md",".csv"}.Contains(x)) return Groups[0];
            if (new[]{".jpg",".jpeg",".png",".gif",".webp",".svg",".bmp",".heic"}.Contains(x)) return Groups[1];
            if (new[]{".lnk",".url",".exe",".appref-ms"}.Contains(x)) return Groups[2];
            return Groups[3];
        }
        public static string DocumentKind(string path)
        {
            string x = Path.GetExtension(path).ToLowerInvariant();
            if (x == ".pdf") return "PDF";
            // CSV files count as Excel here, and Classify also treats them as documents.
            if (new[]{".xls",".xlsx",".xlsm",".xlsb",".csv"}.Contains(x)) return "Excel";
            if (new[]{".ppt",".pptx",".pptm"}.Contains(x)) return "PPT";
            if (new[]{".doc",".docx",".docm",".rtf"}.Contains(x)) return "Word";
            if (new[]{".txt",".md"}.Contains(x)) return "文本";
            return "其他";
        }
        /// <summary>
        /// Each axis is treated on its own. A neighbour adds alignment and abutting candidates only
        /// when it overlaps on the other axis, edges included. The nearest candidate wins if it is
        /// within the threshold, and the result is then clamped inside the screen. Example: screen
        /// 0–1000, w=200, x=790, no neighbours: the candidates are {0, 800}, 800 is 10 away, which
        /// is within 20, so x becomes 800.
        /// </summary>
        public static Point Snap(double x,double y,double w,double h,Rect screen,IEnumerable<Rect> others,double threshold=20)
        {
            List<double> xs=new List<double>{screen.Left,screen.Right-w}, ys=new List<double>{screen.Top,screen.Bottom-h};
            foreach (Rect r in others){ if(y+h>=r.Top-0 && y<=r.Bottom+0){xs.AddRange(new[]{r.Left,r.Right-w,r.Right+0,r.Left-w-0});}
                if(x+w>=r.Left-0 && x<=r.Right+0){ys.AddRange(new[]{r.Top,r.Bottom-h,r.Bottom+0,r.Top-h-0});}}
            double sx=xs.OrderBy(v=>Math.Abs(v-x)).First(), sy=ys.OrderBy(v=>Math.Abs(v-y)).First();
            return new Point(Math.Max(screen.Left,Math.Min(Math.Abs(sx-x)<=threshold?sx:x,screen.Right-w)),Math.Max(screen.Top,Math.Min(Math.Abs(sy-y)<=threshold?sy:y,screen.Bottom-h)));
        }
        /// <summary>
        /// An XML round trip gives a deep copy, so editing the clone leaves the original untouched.
        /// Only members that XmlSerializer handles survive the copy.
        /// </summary>
        public static List<Placement> CloneLayout(List<Placement> layout)
        {
            XmlSerializer ser=new XmlSerializer(typeof(List<Placement>));
            using(MemoryStream source=new MemoryStream()){ser.Serialize(source,layout);source.Position=0;return (List<Placement>)ser.Deserialize(source);}
        }
        /// <summary>
        /// The new content is written in full and flushed to disk with Flush(true) before it
        /// replaces anything. A failure while serializing therefore leaves the existing file as it
        /// was. File.Replace keeps the previous file as ".bak", which ReadRecoverable relies on.
        /// </summary>
        public static void Write(string path, State state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp=path+".tmp";
            using(FileStream stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))
            { new XmlSerializer(typeof(State)).Serialize(stream,state); stream.Flush(true); }
            if(File.Exists(path))
            {
                try { File.Replace(temp,path,path+".bak"); }
                catch (UnauthorizedAccessException) { ReplaceByRename(temp,path); }
                catch (PlatformNotSupportedException) { ReplaceByRename(temp,path); }
            }
            else File.Move(temp,path);
        }
        /// <summary>
        /// This is the fallback when File.Replace is refused. A read-only target is left alone.
        /// Otherwise the current file is copied to ".bak" first, so a failed move still leaves both
        /// the original and its backup.
        /// </summary>
        static void ReplaceByRename(string temp,string path)
        {
            if((File.GetAttributes(path)&FileAttributes.ReadOnly)!=0) throw new UnauthorizedAccessException("配置文件只读，未覆盖。");
            File.Copy(path,path+".bak",true);
            // A failed native move is reported with the Win32 error captured by SetLastError, and
            // the original file stays at path.
            if(!MoveFileEx(temp,path,9)) throw new IOException("配置替换失败，原配置已保留。",new Win32Exception(Marshal.GetLastWin32Error()));
        }
        /// <summary>
        /// DateTime.MinValue marks an unset reminder time, so the due time is used instead.
        /// </summary>
        public static DateTime ReminderAt(Todo t){return t.RemindAt==DateTime.MinValue?t.Due:t.RemindAt;}
        /// <summary>
        /// Example: Due at 09:00, no RemindAt, not done or deleted, now 09:05, so the task is due.
        /// Once the caller sets Fired, the same task stops being due, which stops a reminder from
        /// repeating.
        /// </summary>
        public static bool IsDue(Todo t, DateTime now){DateTime at=ReminderAt(t);return !t.Deleted && !t.Done && !t.AllDay && !t.ReminderDisabled && !t.Fired && at!=DateTime.MinValue && at<=now;}
        /// <summary>
        /// Any failure reading the main file switches to ".bak". If the backup also fails, that
        /// exception propagates and the main file is left where it is.
        /// </summary>
        public static State ReadRecoverable(string path,out bool recovered)
        {
            recovered=false;
            try { return Read(path); }
            catch
            {
                State state=Read(path+".bak");
                // The unreadable file is kept under a name made from a UTC timestamp and a GUID,
                // so repeated recoveries never overwrite one another. Moving it away also means
                // Write takes its plain File.Move branch.
                if(File.Exists(path)) File.Move(path,path+".corrupt-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N"));
                Write(path,state);
                recovered=true;
                return state;
            }
        }
        /// <summary>
        /// There is no fallback here: a missing file or malformed XML throws to the caller.
        /// </summary>
        public static State Read(string path)
        { using(FileStream f=File.OpenRead(path)) return (State)new XmlSerializer(typeof(State)).Deserialize(f); }
    }
}
