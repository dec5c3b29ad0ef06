using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Norvetra
{
    /// <summary>Limits shared by the task tool pages.</summary>
    internal static class AppState
    {
        /// <summary>Longest text a tool page shows or keeps in one field; the address box uses the same.</summary>
        internal const int UiTextLimit = 2000;
    }

    /// <summary>
    /// Saves edited tool drafts once typing settles: every request restarts the 600 ms wait.
    /// </summary>
    internal static class ToolDraftStore
    {
        static DispatcherTimer timer;
        internal static void Request()
        {
            if (timer == null)
            {
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                timer.Tick += (o, e) => { timer.Stop(); string error; if (Application.Current is DesktopApp app) app.TrySaveState(out error); };
            }
            timer.Stop(); timer.Start();
        }
    }

    /// <summary>Shows and hides the city choices of a tool page together with their status line.</summary>
    internal static class ToolChoiceSearchHost
    {
        internal static void SetStatus(TextBlock status, string text)
        {
            status.Text = text ?? "";
            status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        internal static void HideChoices(ListBox results, TextBlock status)
        {
            results.Visibility = Visibility.Collapsed;
            SetStatus(status, "");
        }
    }

    /// <summary>Names shown for files in the task tools.</summary>
    internal static class OverviewFacts
    {
        /// <summary>A trailing separator is ignored, so a folder shows its own name.</summary>
        internal static string FileName(string path)
        {
            string name = Path.GetFileName((path ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return name.Length == 0 ? path ?? "" : name;
        }
    }

    /// <summary>Turns an existing file into an asset the task can refer to.</summary>
    internal static class MeaningCapture
    {
        /// <summary>
        /// Reuses the stored asset for the path, or records a new one in place. A missing file
        /// gives an empty id.
        /// </summary>
        internal static string RegisterExisting(string path)
        {
            var app = Application.Current as DesktopApp;
            if (app == null || string.IsNullOrWhiteSpace(path) || !StorageEngine.Exists(path)) return "";
            Asset found = app.Store.Find(path);
            if (found != null) return found.Id;
            var asset = new Asset { Original = path, Current = path, Directory = Directory.Exists(path), Stage = "desktop", ReferenceOnly = app.InPlaceMode, FileIdentity = app.InPlaceMode ? FileIdentity.Read(path) : null };
            app.State.Assets.Add(asset);
            return asset.Id;
        }
    }

    /// <summary>What a newly linked asset belongs to.</summary>
    internal enum LinkedAsset { Task }

    /// <summary>Arguments that describe a tool action, as name and value pairs.</summary>
    internal static class Meta
    {
        internal static KeyValuePair<string, object> Pair(string name, object value) { return new KeyValuePair<string, object>(name, value); }
        internal static Dictionary<string, object> Object(params KeyValuePair<string, object>[] pairs)
        {
            var result = new Dictionary<string, object>();
            foreach (var pair in pairs) result[pair.Key] = pair.Value;
            return result;
        }
        internal static string Describe(Dictionary<string, object> arguments)
        {
            return string.Join("; ", arguments.Select(pair => pair.Key + "=" + Convert.ToString(pair.Value)));
        }
    }

    /// <summary>Receives the actions the task panel performs for a tool, by target name.</summary>
    internal interface ITaskToolHost
    {
        void Observe(string target, Dictionary<string, object> arguments);
    }
}
