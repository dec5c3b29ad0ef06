/*
 * Provides the borderless, transparent base window for tool dialogs, plus plain holders for the
 * controls and values of the search, folder-picker and export views. A DesignedWindow sizes itself
 * to its content height and takes the DialogShell style when the application defines one. Once
 * loaded, DesktopApp.PlaceToolDialog positions it. It closes on Escape and wires close and drag
 * behaviour into its template parts.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace Norvetra
{
public class DesignedWindow : Window
{
    internal PanelWindow AnchorPanel;
    /// <summary>
    /// Work-area height minus 138, never below 140. A work area 1040 pixels high gives 902.
    /// </summary>
    public double BodyLimit { get { return Math.Max(140, SystemParameters.WorkArea.Height - 138); } }
    public DesignedWindow()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        FontFamily = new FontFamily("Microsoft YaHei UI"); Foreground = UI.Ink;
        UseLayoutRounding = true;SnapsToDevicePixels=true;TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);
        if (Application.Current != null) Style = Application.Current.TryFindResource("DialogShell") as Style;
        // Capped at the work-area height minus 20, with a floor of 220.
        MaxHeight = Math.Max(220, SystemParameters.WorkArea.Height - 20);
        Loaded += delegate { DesktopApp.PlaceToolDialog(this); };
        // The native caption is set at SourceInitialized because the window handle exists only
        // from then on.
        SourceInitialized += delegate { Native.SetWindowText(new WindowInteropHelper(this).Handle, Title); };
        PreviewKeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        var close = GetTemplateChild("PART_Close") as Button; if (close != null) close.Click += delegate { Close(); };
        var title = GetTemplateChild("PART_TitleBar") as Border;
        if (title != null) title.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e) {
            // Walks up from the clicked element and returns if a Button lies below the title bar,
            // so clicking a button in the bar starts no drag. Content elements such as text runs
            // are climbed through their logical Parent, because VisualTreeHelper.GetParent accepts
            // only visuals.
            DependencyObject walk = e.OriginalSource as DependencyObject; while (walk != null && walk != title) { if (walk is Button) return; walk = walk is System.Windows.FrameworkContentElement ? ((System.Windows.FrameworkContentElement)walk).Parent : System.Windows.Media.VisualTreeHelper.GetParent(walk); }
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed) { DragMove(); e.Handled=true; }
        };
    }
}
public class SearchViewState
{
    public TextBox Input; public ListBox Results; public TextBlock Status; public Button Open, Reveal, Preview;
    public string Scope = "全部"; public Action Refresh;
}

/// <summary>
/// ToString gives the arrow-prefixed text that a list shows for each folder.
/// </summary>
public class FolderChoice { public string Name { get; set; } public string Path { get; set; } public override string ToString() { return "▸  " + Name; } }
public class FolderPickerState
{
    public TextBox Address; public ListBox Folders; public TextBlock Status; public Button Choose;
    public string Current; public string Result; public bool Busy; public bool Closed = false; public int Generation;
    public Action<string> Navigate;
}
public class ExportViewState
{
    public TextBox Name; public TextBlock Location, Status; public Button Save;
    public string Directory, Result;
}
}
