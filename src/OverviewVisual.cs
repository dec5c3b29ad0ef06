/*
 * Shared visual helpers for the overview panels: row-based reordering of a grid order, fixed
 * brushes, stroked vector icons, icon-with-text labels, context-menu detection and file-type
 * badges. Icons are parsed from path mini-language strings on every call, and Label and File
 * compose them into small horizontal elements. MenuOpen walks the visual tree, while MoveFirst
 * works only on a list copy and touches no UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvetra;

internal static class PartitionRowOrder
{
    /// <summary>
    /// Moves the selected item to the first slot of its row when the list is laid out columns per
    /// row. With order [a,b,c,d,e] and 2 columns, selecting d (index 3) gives row start 2, so the
    /// result is [a,b,d,c,e]. Columns of 0 or less count as 1, which leaves the order unchanged. A
    /// missing item returns an unchanged copy; with duplicates only the first occurrence moves. The
    /// input list is never modified.
    /// </summary>
    internal static List<string> MoveFirst(IList<string> order, string selected, int columns)
    {
        var updated = order.ToList();
        int index = updated.IndexOf(selected);
        if (index < 0) return updated;
        // Integer division floors the index to its row, then multiplies back to that row's first
        // index.
        int row = index / Math.Max(1, columns) * Math.Max(1, columns);
        updated.RemoveAt(index);
        updated.Insert(row, selected);
        return updated;
    }
}

internal static class OverviewVisual
{
    /// <summary>
    /// Shared static brushes: Navy is the default ink for icons and label text.
    /// </summary>
    internal static readonly System.Windows.Media.Brush Navy = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 46, 80));
    internal static readonly System.Windows.Media.Brush Blue = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 116, 245));
    internal static readonly System.Windows.Media.Brush BlueSurface = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(206, 224, 255)) { Opacity = .75 };

    /// <summary>
    /// Maps a kind name to path data; any unknown kind falls back to the default drawing. Unless
    /// ink is given, icons are stroked in Navy.
    /// </summary>
    internal static System.Windows.FrameworkElement Icon(string kind, double size = 18, System.Windows.Media.Brush ink = null)
    {
        string data = kind switch
        {
            "down" => "M5,9 L12,16 L19,9",
            "folder" => "M2,6 L2,20 L22,20 L22,6 L11,6 L9,3 L2,3 Z",
            "calculator" => "M4,2 L22,2 L22,24 L4,24 Z M8,6 L18,6 L18,10 L8,10 Z M8,15 L9,15 M15,15 L16,15 M8,20 L9,20 M15,20 L16,20",
            "attach" => "M8,15 L16,7 C20,3 24,7 20,11 L10,21 C5,26 0,21 5,16 L15,6",
            "calendar" => "M3,4 L21,4 L21,22 L3,22 Z M3,9 L21,9 M8,1 L8,6 M16,1 L16,6 M7,14 L12,14 M7,18 L15,18",
            "home" => "M2,11 L12,2 L22,11 M5,9 L5,21 L10,21 L10,14 L15,14 L15,21 L19,21 L19,9",
            "bolt" => "M13,1 L4,13 L11,13 L10,23 L21,10 L14,10 Z",
            "upload" => "M6,18 C-1,18 0,9 6,9 C6,0 19,0 20,8 C28,8 28,18 20,18 M13,23 L13,11 M8,16 L13,11 L18,16",
            "pin" => "M8,3 L18,3 L18,5 L16,5 L16,11 L20,15 L20,17 L6,17 L6,15 L10,11 L10,5 L8,5 Z M13,17 L13,24",
            "clock" => "M12,2 A10,10 0 1 1 11.99,2 M12,6 L12,12 L17,15",
            "focus" => "M12,2 A10,10 0 1 1 11.99,2 M12,6 L12,12 L17,15",
            "search" => "M10,2 A8,8 0 1 1 9.99,2 M16,16 L23,23",
            "open" => "M14,2 L22,2 L22,10 M22,2 L11,13 M10,4 L4,4 L4,21 L20,21 L20,14",
            _ => "M4,12 L5,12 M11,12 L12,12 M18,12 L19,12"
        };
        // The path is laid out in a fixed 26 by 26 box inside a Viewbox of the requested size, so
        // every icon scales to size. "pin" uses Stretch.None and keeps its raw coordinates, while
        // the other kinds stretch uniformly to fill the box.
        return new System.Windows.Controls.Viewbox
        {
            Width = size,
            Height = size,
            Margin = new System.Windows.Thickness(0, 0, 6, 0),
            Child = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(data),
                Stroke = ink ?? Navy,
                StrokeThickness = 1.7,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Width = 26,
                Height = 26,
                Stretch = kind == "pin" ? System.Windows.Media.Stretch.None : System.Windows.Media.Stretch.Uniform
            }
        };
    }

    internal static System.Windows.Controls.StackPanel Label(string icon, string text, double font = 12)
    {
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The upload icon is drawn larger, at 26 instead of 18.
        panel.Children.Add(Icon(icon, icon == "upload" ? 26 : 18));
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = font,
            Foreground = Navy,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
            FontWeight = font >= 15 ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// Returns true as soon as any element in the subtree has its ContextMenu open, stopping the
    /// search at the first hit.
    /// </summary>
    internal static bool MenuOpen(System.Windows.DependencyObject node)
    {
        if (node is System.Windows.FrameworkElement element && element.ContextMenu != null && element.ContextMenu.IsOpen) return true;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            if (MenuOpen(System.Windows.Media.VisualTreeHelper.GetChild(node, i))) return true;
        return false;
    }

    internal static System.Windows.FrameworkElement File(string path)
    {
        // The extension keeps its leading dot and is lowercased, so "Report.PDF" yields ".pdf". A
        // path without an extension yields an empty string, which matches no category.
        string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // The substring tests accept variants: ".xls" and ".xlsx" both count as sheets, and ".doc"
        // and ".docx" both count as word files.
        bool sheet = extension.Contains("xls") || extension == ".csv";
        bool pdf = extension == ".pdf";
        bool word = extension.Contains("doc");
        var color = sheet ? System.Windows.Media.Color.FromRgb(0, 142, 72) :
            pdf ? System.Windows.Media.Color.FromRgb(235, 49, 45) :
            word ? System.Windows.Media.Color.FromRgb(29, 104, 225) : System.Windows.Media.Color.FromRgb(112, 116, 126);
        // PDF badges show "PDF" at 8 points so it fits the 19-wide badge; the other categories use
        // a single 13-point letter.
        System.Windows.UIElement content = pdf ? new System.Windows.Controls.TextBlock
        {
            Text = "PDF",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 8,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        } : new System.Windows.Controls.TextBlock
        {
            Text = sheet ? "X" : word ? "W" : "文件",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Files in none of the three categories show the generic file icon on the grey background.
        if (!pdf && !sheet && !word) content = WidgetIcons.Make("file", 14);
        return new System.Windows.Controls.Border
        {
            Width = 19,
            Height = 21,
            CornerRadius = new System.Windows.CornerRadius(3),
            Margin = new System.Windows.Thickness(0, 0, 7, 0),
            Background = new System.Windows.Media.SolidColorBrush(color),
            Child = content
        };
    }
}
