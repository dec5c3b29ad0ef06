/*
 * Provides the shared look of the overview panels: a XAML dictionary of design tokens loaded from
 * the assembly, button and text-box styling, softly blurred backing surfaces, and small date and
 * file choosers. Static fields initialise in declaration order, so Tokens exists before
 * ScrollStyle and the surface blur read from it. Surface and Soften create backing borders named
 * FeatheredBacking that keep their source brush in Tag. SetTheme swaps token brushes and replaces
 * references to the old ones in every panel, while RefreshBackings rebuilds the blurred copies
 * from those Tags. The choosers show nothing when the app is isolated.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Norvetra
{
    static class OverviewMaterial
    {
        /// <summary>
        /// Loaded once, on first use of the class. SetTheme replaces entries in this same
        /// dictionary, so after a theme switch N and B return the new value for a key.
        /// </summary>
        internal static readonly ResourceDictionary Tokens = Load();
        internal static readonly Style ScrollStyle = (Style)Tokens["OverviewScroll"];
        /// <summary>
        /// Multiplier for each backing brush's own opacity. Backing clamps it to 0..1, and
        /// RefreshBackings uses it whenever no explicit opacity is passed.
        /// </summary>
        internal static double BackingOpacity = 0.65;
        static readonly ControlTemplate widgetInputTemplate = CreateWidgetInputTemplate();
        /// <summary>
        /// An explicit Style with no setters, so a TextBox given it no longer picks up an implicit
        /// TextBox style from resources.
        /// </summary>
        static readonly Style inputStyle = new Style(typeof(TextBox));
        static readonly ControlTemplate inputTemplate = CreateInputTemplate();
        static readonly BlurEffect surfaceBlur = CreateSurfaceBlur();
        /// <summary>
        /// A missing "Norvetra.DesignTokens" resource gives a null stream, so XamlReader.Load
        /// throws. Because this runs from a static initializer, the first use of OverviewMaterial
        /// surfaces it as a TypeInitializationException.
        /// </summary>
        static ResourceDictionary Load()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Norvetra.DesignTokens"))
            { return (ResourceDictionary)XamlReader.Load(stream); }
        }
        internal static void SetTheme(bool dark)
        {
            // Each key gets a new brush rather than a changed one, because the old instance is
            // then located by reference in the panels' visual trees and swapped out.
            foreach (string key in new[] { "Surface", "RowSurface", "ControlSurface", "SelectedSurface", "CurrentBadgeSurface", "CandidateSurface", "BorderBrush" })
            {
                SolidColorBrush current = (SolidColorBrush)Tokens[key];
                string darkHex = key == "Surface" || key == "RowSurface" ? "#202B28" : key == "ControlSurface" ? "#304239" : key == "SelectedSurface" ? "#385579" : key == "CurrentBadgeSurface" ? "#314B38" : key == "CandidateSurface" ? "#725C3F" : "#668076";
                string lightHex = key == "Surface" || key == "RowSurface" || key == "ControlSurface" ? "#F8F5F3" : key == "SelectedSurface" ? "#CEE0FF" : key == "CurrentBadgeSurface" ? "#E1EFDA" : key == "CandidateSurface" ? "#FFE6C8" : "#DCE4E5";
                // The new brush keeps the current brush's opacity, so translucency set in the
                // token file survives a theme switch. A token that is not a SolidColorBrush fails
                // the cast above.
                var next = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex)) { Opacity = current.Opacity };
                Tokens[key] = next;
                var app = Application.Current as DesktopApp;
                // Runs once per key, so each panel tree is walked seven times. Backing borders get
                // the source brush in Tag replaced here, but their Background is a separate clone;
                // RefreshBackings sees the colour change and rebuilds it.
                if (app != null) foreach (PanelWindow window in app.Panels) ReplaceThemeSurface((DependencyObject)window.Content, current, next);
            }
        }
        /// <summary>
        /// Walks the visual tree only and matches by instance, not by colour, so a clone of the old
        /// brush is left untouched.
        /// </summary>
        static void ReplaceThemeSurface(DependencyObject node, System.Windows.Media.Brush old, System.Windows.Media.Brush next)
        {
            if (node == null) return;
            if (node is Border border)
            {
                if (ReferenceEquals(border.Background, old)) border.Background = next;
                if (ReferenceEquals(border.BorderBrush, old)) border.BorderBrush = next;
                if (ReferenceEquals(border.Tag, old)) border.Tag = next;
            }
            if (node is Control control && ReferenceEquals(control.Background, old)) control.Background = next;
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) ReplaceThemeSurface(VisualTreeHelper.GetChild(node, i), old, next);
        }
        internal static System.Windows.Media.Brush Backing(System.Windows.Media.Brush source)
        {
            // Cloning leaves the shared token brush untouched. Example: a source opacity of 0.8
            // with BackingOpacity 0.65 gives 0.52; a BackingOpacity of 1.4 is clamped to 1.
            System.Windows.Media.Brush brush = source.Clone();
            brush.Opacity = source.Opacity * Math.Max(0, Math.Min(1, BackingOpacity));
            brush.Freeze();
            return brush;
        }
        internal static void RefreshBackings(DependencyObject root, double opacity = -1)
        {
            // Only borders made by Surface match: they carry this name and keep the unblurred
            // source brush in Tag.
            if (root is Border border && border.Name == "FeatheredBacking" && border.Tag is System.Windows.Media.Brush)
            {
                var source = (System.Windows.Media.Brush)border.Tag;
                // A negative opacity, the default -1, means BackingOpacity; any other value
                // multiplies the source opacity as given.
                double desired = source.Opacity * (opacity < 0 ? BackingOpacity : opacity);
                var current = border.Background as SolidColorBrush;
                var sourceColor = source as SolidColorBrush;
                // Rebuilds only when something visible would change: a missing or non-solid brush,
                // a different colour, or an opacity off by more than 0.0001. A non-solid source is
                // therefore cloned on every call.
                if (current == null || sourceColor == null || current.Color != sourceColor.Color || Math.Abs(current.Opacity - desired) > 0.0001)
                {
                    System.Windows.Media.Brush brush = source.Clone();
                    brush.Opacity = desired;
                    brush.Freeze();
                    border.Background = brush;
                }
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++) RefreshBackings(VisualTreeHelper.GetChild(root, i), opacity);
        }
        /// <summary>
        /// N unboxes a double, so a missing key throws instead of giving zero; B returns null for a
        /// missing key.
        /// </summary>
        internal static double N(string key) { return (double)Tokens[key]; }
        internal static System.Windows.Media.Brush B(string key) { return (System.Windows.Media.Brush)Tokens[key]; }

        internal static void Button(Button button)
        {
            button.Style = (Style)Tokens["SampleButton"];
            button.FontSize = N("ButtonSize");
        }

        internal static void PrimaryButton(Button button)
        {
            // Uses the application's implicit Button style, looked up by type, and then overrides
            // colours and size. With no such style, Style becomes null.
            button.Style = Application.Current.TryFindResource(typeof(Button)) as Style;
            button.Background = UI.Accent;
            button.Foreground = Brushes.White;
            button.MinHeight = 36;
            button.Height = 36;
            button.Padding = new Thickness(12, 7, 12, 7);
            button.FontSize = 12;
            button.Effect = null;
        }

        static ControlTemplate CreateWidgetInputTemplate()
        {
            var host = new FrameworkElementFactory(typeof(Border));
            host.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            // Binds the host Border's background, border brush, thickness and padding to the
            // TextBox's own values, so WidgetInput restyles it by setting those TextBox
            // properties.
            foreach (var property in new[] { new { Name = "Background", Dependency = Border.BackgroundProperty }, new { Name = "BorderBrush", Dependency = Border.BorderBrushProperty }, new { Name = "BorderThickness", Dependency = Border.BorderThicknessProperty }, new { Name = "Padding", Dependency = Border.PaddingProperty } })
                host.SetBinding(property.Dependency, new System.Windows.Data.Binding(property.Name) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            // TextBox needs a template part named PART_ContentHost to host its editable text.
            var content = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.AppendChild(content);
            return new ControlTemplate(typeof(TextBox)) { VisualTree = host };
        }

        internal static void WidgetInput(TextBox input)
        {
            Input(input);
            // Must follow Input, which assigns the borderless template; in the other order that
            // template would replace this one.
            input.Template = widgetInputTemplate;
            input.BorderThickness = new Thickness(1);
            input.Padding = new Thickness(10, 8, 10, 8);
            input.MinHeight = 36;
            input.VerticalContentAlignment = VerticalAlignment.Center;
            // Recomputes the look from the current focus and hover state on each of the four
            // events below, and focus takes precedence. Example: a focused field gets opacity 0.98
            // and the accent border even while the mouse is elsewhere.
            Action update = () =>
            {
                SolidColorBrush background = UI.ControlSurface.Clone();
                background.Opacity = input.IsKeyboardFocusWithin ? 0.98 : input.IsMouseOver ? 0.90 : 0.78;
                input.Background = background;
                input.BorderBrush = input.IsKeyboardFocusWithin ? UI.Accent : input.IsMouseOver ? UI.Muted : new SolidColorBrush(Color.FromArgb(90, 180, 199, 187));
            };
            input.MouseEnter += (o, e) => update(); input.MouseLeave += (o, e) => update();
            input.GotKeyboardFocus += (o, e) => update(); input.LostKeyboardFocus += (o, e) => update();
            update();
        }

        static ControlTemplate CreateInputTemplate()
        {
            var host = new FrameworkElementFactory(typeof(Border));
            // Transparent, zero-width border, so only the text shows over whatever surface holds
            // the field; padding still follows the TextBox.
            host.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            host.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            host.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            host.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            host.AppendChild(content);
            return new ControlTemplate(typeof(TextBox)) { VisualTree = host };
        }

        internal static void Input(TextBox input)
        {
            // The Tag marker makes a second call do nothing, so a template applied later, as
            // WidgetInput does, is not reset. Any Tag the caller set is overwritten.
            if (input.Tag as string == "overview-input")
            {
                return;
            }
            input.Style = inputStyle;
            input.Template = inputTemplate;
            input.Tag = "overview-input";
            input.CaretBrush = B("Ink");
        }

        static BlurEffect CreateSurfaceBlur()
        {
            // Built once and frozen, so every backing border shares this instance; its radius is
            // read from the token file when the class is first used.
            var blur = new BlurEffect { Radius = N("SurfaceEdgeBlurRadius"), KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
            blur.Freeze();
            return blur;
        }

        internal static Border Surface(UIElement content, System.Windows.Media.Brush brush, Thickness padding, double radius = 8)
        {
            var surface = new Grid();
            double inset = N("SurfaceEdgeInset");
            // The backing sits behind the content in the same Grid cell, ignores hits, and is
            // pushed outward by its negative margin. Example: padding 12 on every side with an
            // inset of 4 gives a margin of -8, so the backing reaches 8 into the padding and stops
            // 4 short of the outer edge, leaving room for the blur to fade.
            surface.Children.Add(new Border { Name = "FeatheredBacking", Tag = brush, Background = Backing(brush), CornerRadius = new CornerRadius(radius), Margin = new Thickness(inset - padding.Left, inset - padding.Top, inset - padding.Right, inset - padding.Bottom), IsHitTestVisible = false, Effect = surfaceBlur });
            surface.Children.Add(content);
            // Keep the original panel padding outside the feathered layers,
            // so expanding the blur cannot move the content inward.
            return new Border { Child = surface, Padding = padding, CornerRadius = new CornerRadius(radius), Background = Brushes.Transparent };
        }

        internal static void Soften(Border border)
        {
            // A border with no background or no child is left as it is.
            if (border.Background == null || border.Child == null) return;
            UIElement content = border.Child;
            System.Windows.Media.Brush brush = border.Background;
            // The child is detached first because an element can have only one parent; Surface
            // places it in the new Grid.
            border.Child = null;
            border.Background = Brushes.Transparent;
            Border replacement = Surface(content, brush, border.Padding, border.CornerRadius.TopLeft);
            // The padding now lives on the replacement's outer border, so keeping it here as well
            // would double the gap.
            border.Padding = new Thickness(0);
            border.Child = replacement;
        }

        internal static string ApplyNative(FrameworkElement surface, bool isolated)
        {
            if (isolated) return "isolated-not-requested";
            // A source exists only once the element is in a window; before that no handle is
            // available and no backdrop is requested.
            var source = PresentationSource.FromVisual(surface) as HwndSource;
            if (source == null) return "no-window-handle";
            return DesktopBackdrop.Request(source.Handle);
        }

        static bool Isolated { get { return Application.Current is DesktopApp app && app.IsIsolated; } }

        /// <summary>
        /// Asks for a date and time beside the target and waits for the answer. "不设时间" gives
        /// DateTime.MinValue; closing without a choice keeps the starting value. An isolated app
        /// shows nothing and keeps the starting value.
        /// </summary>
        internal static PickedDate PickDate(FrameworkElement target, DateTime start, bool allDay, Action<System.Collections.Generic.Dictionary<string, object>> observe)
        {
            var picked = new PickedDate { When = start, AllDay = allDay };
            if (Isolated) return picked;
            var win = UI.Dialog(allDay ? "选择日期" : "选择时间", 300);
            var body = new StackPanel { Margin = new Thickness(18) };
            win.Content = body;
            // A start of DateTime.MinValue, meaning no time, opens on today at 09:00; otherwise
            // the controls show the start's date, hour and minute.
            var date = new DatePicker { SelectedDate = start == DateTime.MinValue ? DateTime.Today : start.Date };
            body.Children.Add(date);
            var times = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            times.ColumnDefinitions.Add(new ColumnDefinition()); times.ColumnDefinitions.Add(new ColumnDefinition());
            // An item's index equals its hour or minute value, so SelectedIndex is used directly
            // as the number when the answer is built.
            var hours = new ComboBox { ItemsSource = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 24), v => v.ToString("00"))), SelectedIndex = start == DateTime.MinValue ? 9 : start.Hour, Margin = new Thickness(0, 0, 3, 0) };
            var minutes = new ComboBox { ItemsSource = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 60), v => v.ToString("00"))), SelectedIndex = start == DateTime.MinValue ? 0 : start.Minute, Margin = new Thickness(3, 0, 0, 0) };
            Grid.SetColumn(minutes, 1); times.Children.Add(hours); times.Children.Add(minutes);
            body.Children.Add(times);
            var whole = new CheckBox { Content = "全天", IsChecked = allDay, Margin = new Thickness(0, 0, 0, 8) };
            whole.Click += (o, e) => hours.IsEnabled = minutes.IsEnabled = whole.IsChecked != true;
            hours.IsEnabled = minutes.IsEnabled = !allDay;
            body.Children.Add(whole);
            var buttons = new WrapPanel();
            // Does nothing while no date is chosen. All-day answers are midnight of the chosen
            // date; otherwise hours and minutes are added, and Math.Max turns an empty selection
            // (-1) into 0. Example: hour index 14 and minute index 30 give the chosen date at
            // 14:30.
            buttons.Children.Add(UI.Primary("确定", () => { if (date.SelectedDate == null) return; bool day = whole.IsChecked == true; picked = new PickedDate { When = day ? date.SelectedDate.Value.Date : date.SelectedDate.Value.Date.AddHours(Math.Max(0, hours.SelectedIndex)).AddMinutes(Math.Max(0, minutes.SelectedIndex)), AllDay = day }; win.Close(); }));
            buttons.Children.Add(UI.Button("不设时间", () => { picked = new PickedDate { When = DateTime.MinValue, AllDay = false }; win.Close(); }));
            buttons.Children.Add(UI.Button("取消", () => win.Close()));
            body.Children.Add(buttons);
            var owner = target == null ? null : Window.GetWindow(target);
            if (owner != null && owner.IsVisible) win.Owner = owner;
            win.ShowDialog();
            // Reported after the dialog closes on every path, cancel included, with whatever
            // picked holds at that point.
            if (observe != null) observe(Meta.Object(Meta.Pair("when", picked.When), Meta.Pair("allDay", picked.AllDay)));
            return picked;
        }

        /// <summary>
        /// Lets the user choose files from the computer and hands each one to the callback. An
        /// isolated app or a cancelled choice gives an empty list.
        /// </summary>
        internal static string[] PickWorkFiles(Action<WorkFilePick> each)
        {
            if (Isolated) return new string[0];
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, CheckFileExists = true, Title = "选择工作文件" };
            if (dialog.ShowDialog() != true) return new string[0];
            // The callback runs for each chosen path in order before the paths are returned, and
            // it is called without a null check.
            foreach (string path in dialog.FileNames) each(new WorkFilePick { EntryPath = path });
            return dialog.FileNames;
        }

        /// <summary>
        /// The expandable list of a task's materials. Files added in this edit that are not yet in
        /// the list are offered first; taking one adds its id and redraws the list.
        /// </summary>
        internal static AssetCollection CollectUncategorized(StackPanel box, System.Collections.Generic.List<string> assets, System.Collections.Generic.List<Asset> pending, Action<System.Collections.Generic.Dictionary<string, object>> observe, Action redraw)
        {
            var collection = new AssetCollection(box) { IsExpanded = true };
            foreach (Asset asset in pending)
            {
                if (assets.Contains(asset.Id)) continue;
                Asset item = asset;
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // The Contains check keeps a repeated click from adding the id twice; the row
                // itself is not removed here.
                var take = UI.Button("加入", () => { if (!assets.Contains(item.Id)) assets.Add(item.Id); if (observe != null) observe(Meta.Object(Meta.Pair("assetId", item.Id))); redraw(); });
                DockPanel.SetDock(take, Dock.Right);
                row.Children.Add(take);
                row.Children.Add(UI.Text("新添加：" + item.DisplayName, 11));
                box.Children.Add(row);
            }
            // The count reflects assets at build time, not the offered rows.
            collection.Header = "资料 · " + assets.Count + " 项";
            return collection;
        }
    }

    /// <summary>The answer of OverviewMaterial.PickDate; When is DateTime.MinValue for no time.</summary>
    internal struct PickedDate { public DateTime When; public bool AllDay; }

    /// <summary>A file chosen through OverviewMaterial.PickWorkFiles.</summary>
    internal sealed class WorkFilePick { public string EntryPath = ""; }

    /// <summary>An expander whose Assets are the rows of its list.</summary>
    internal sealed class AssetCollection : Expander
    {
        internal readonly UIElementCollection Assets;
        /// <summary>
        /// Assets is the same collection as box.Children, so rows added to the box appear in
        /// Assets.
        /// </summary>
        internal AssetCollection(StackPanel box) { Content = box; Assets = box.Children; }
    }
}
