/*
 * Builds two WPF dialogs and the setters they drive. The collection preview lets the user pick
 * desktop files to gather, optionally into a named group, and commits them through
 * TryCommitCollectionPlan. The appearance dialog edits background transparency, text backing
 * opacity and text color either for one panel or for all of them. Scope is switched with a combo
 * box. Most edits skip saving while the dialog is open, and the appearance dialog saves once when
 * it closes. The global setters mark every layout place as following the global value, and the
 * targeted setters clear that flag on one place only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvetra {
public partial class DesktopApp : System.Windows.Application {
    /// <summary>
    /// Returns the preview window without showing it; the caller shows it and can read the
    /// CollectionPlan back from win.Tag.
    /// </summary>
    public System.Windows.Window CreateCollectionPreview(string group=null,bool unmatchedOnly=false){
        Scan(); var plan=BuildCollectionPlan(group); plan.UnmatchedOnly=unmatchedOnly;
        // With unmatchedOnly, choices that already match a collection rule are dropped before
        // anything is rendered, so only unmatched files are offered.
        if(unmatchedOnly) plan.Choices.RemoveAll(c=>MatchesCollectionRule(c.Entry));
        var win=UI.Dialog(group==null?"整理桌面预览":"整理到「"+group+"」",640); win.Tag=plan;
        var root=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(18)}; win.Content=root;
        root.Children.Add(UI.Text(group==null?"整理所选桌面文件":"加入当前分区 · "+group,17));
        root.Children.Add(UI.Text(group==null?"按文件类别归类，保留主题关联":"类别与其他主题关联保留，共享一份文件",11));
        root.Children.Add(UI.Text(InPlaceMode?"文件保留原位置，分区与任务共享同一份资料。不会因为整理而移动文件。":"文件实体移入本地收纳目录，桌面原位置不再显示。占位资料不会隐式下载；同步程序运行时暂停移动同步路径。",11));
        var actions=new System.Windows.Controls.WrapPanel();
        var rows=new System.Windows.Controls.StackPanel(); var summary=UI.Text("",12);
        System.Windows.Controls.Button apply=null;
        // Refreshes the count line and the apply button; the button is disabled when nothing is
        // selected, and its label names the group when one was given.
        Action update=()=>{summary.Text="已选 "+plan.SelectedPaths.Length+" / "+plan.Choices.Count+" 项";
            if(apply!=null){apply.Content=(group==null?"整理 ":"加入「"+group+"」 ")+plan.SelectedPaths.Length+" 项";apply.IsEnabled=plan.SelectedPaths.Length>0;}};
        Action render=null;
        // Rebuilds every row from plan.Choices, so any button that changes the plan or the
        // Selected flags calls render afterwards to bring the checkboxes back in line.
        render=()=>{rows.Children.Clear();
            foreach(var item in plan.Choices){var choice=item;
                var row=new System.Windows.Controls.DockPanel{Margin=new System.Windows.Thickness(0,4,0,4)};
                // Removing a row only takes the entry out of the plan; the tooltip states that the
                // file itself is not deleted.
                var remove=UI.Button("−",()=>{plan.Remove(choice.Entry.Path);render();});
                remove.ToolTip="从本次预览移除，不删除文件";
                System.Windows.Controls.DockPanel.SetDock(remove,System.Windows.Controls.Dock.Right);
                row.Children.Add(remove);
                // The label reads "link existing file" when the store has a record for the path at
                // stage "stored", and "collect desktop file" otherwise. Checked and Unchecked are
                // attached after IsChecked is set, so building the row fires no handler.
                var cb=new System.Windows.Controls.CheckBox{IsChecked=choice.Selected,
                    Content=choice.Entry.Name+" · "+(Store.Find(choice.Entry.Path)!=null&&Store.Find(choice.Entry.Path).Stage=="stored"?"关联已有文件":"收纳桌面文件"),
                    Margin=new System.Windows.Thickness(4,5,4,5),ToolTip=choice.Entry.Path};
                cb.Checked+=(o,e)=>{choice.Selected=true;update();}; cb.Unchecked+=(o,e)=>{choice.Selected=false;update();};
                row.Children.Add(cb);rows.Children.Add(row);}
            // When the plan has no choices, a placeholder line invites the user to add files.
            // update runs last so the summary matches the rebuilt rows.
            if(rows.Children.Count==0)rows.Children.Add(UI.Text("暂无候选；可添加想加入的文件。",12));update();};
        actions.Children.Add(UI.Button("添加文件…",()=>PickCollectionEntries(plan,()=>render())));
        actions.Children.Add(UI.Button("全选",()=>{foreach(var item in plan.Choices)item.Selected=true;render();}));
        actions.Children.Add(UI.Button("全不选",()=>{foreach(var item in plan.Choices)item.Selected=false;render();}));
        root.Children.Add(actions);
        root.Children.Add(new System.Windows.Controls.ScrollViewer{Content=rows,MaxHeight=350,MinHeight=100,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto});
        root.Children.Add(summary);
        // On failure the rows are rendered again, and then the reason replaces the summary; the
        // order matters because render ends in update, which would overwrite the message.
        apply=UI.Primary("",()=>{string why;if(TryCommitCollectionPlan(plan,out why))win.Close();else{render();summary.Text="未完成 · "+why;}});
        root.Children.Add(apply); root.Children.Add(UI.Button("取消",()=>win.Close())); render(); return win;
    }
    /// <summary>
    /// Shows a modal file picker. changed runs only after the picker has closed through its add
    /// button; cancelling leaves the plan untouched.
    /// </summary>
    void PickCollectionEntries(CollectionPlan plan,System.Action changed){
        var available=AddableEntries(plan);
        var win=UI.Dialog("选择文件",600); var root=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(18)}; win.Content=root;
        var search=UI.Input(""); root.Children.Add(search);
        var rows=new System.Windows.Controls.StackPanel(); var selected=new HashSet<string>();
        Action render=()=>{rows.Children.Clear();
            // An empty search string gives IndexOf 0, so every entry is listed. The selected set
            // lives outside render, so ticks on entries hidden by a filter are kept.
            foreach(var file in available.Where(e=>e.Name.IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0)){
                var cb=new System.Windows.Controls.CheckBox{Content=file.Name+" · "+(Store.Find(file.Path)!=null&&Store.Find(file.Path).Stage=="stored"?"已收纳":"桌面"),
                    IsChecked=selected.Contains(file.Path),Margin=new System.Windows.Thickness(4,7,4,7),ToolTip=file.Path};
                cb.Checked+=(o,e)=>selected.Add(file.Path);cb.Unchecked+=(o,e)=>selected.Remove(file.Path);rows.Children.Add(cb);}};
        search.TextChanged+=(o,e)=>render();
        root.Children.Add(new System.Windows.Controls.ScrollViewer{Content=rows,MaxHeight=350,MinHeight=120});
        // Each picked entry is added with its store asset id, or with null when the store has no
        // record for the path.
        root.Children.Add(UI.Primary("添加所选",()=>{foreach(var file in available.Where(e=>selected.Contains(e.Path))){var asset=Store.Find(file.Path);plan.Add(file,asset==null?null:asset.Id);}win.Close();changed();}));
        root.Children.Add(UI.Button("取消",()=>win.Close())); render(); win.ShowDialog();
    }
    /// <summary>
    /// Does nothing when no FilesPanel has the key "group:"+group. Otherwise the context menu is
    /// anchored to that panel.
    /// </summary>
    public void NewFilesDialog(string group){ var panel=Panels.OfType<FilesPanel>().FirstOrDefault(p=>p.Key=="group:"+group);
        if(panel==null)return; var menu=new System.Windows.Controls.ContextMenu();
        // Notices whose asset can no longer be found are skipped. Items whose current path no
        // longer exists are shown but disabled.
        foreach(var notice in State.NewMemberships.Where(n=>n.Group==group).ToList()){var asset=State.Assets.FirstOrDefault(a=>a.Id==notice.AssetId);
            if(asset==null)continue; var id=asset.Id;
            var item=new System.Windows.Controls.MenuItem{Header=asset.DisplayName,ToolTip=asset.Current,IsEnabled=StorageEngine.Exists(asset.Current)};
            // The asset is looked up again by id at click time, so one that was removed after the
            // menu opened is ignored.
            item.Click+=(o,e)=>{var current=State.Assets.FirstOrDefault(a=>a.Id==id);if(current==null)return;
                OpenAndMarkRead(group,id);}; menu.Items.Add(item);}
        menu.Items.Add(new System.Windows.Controls.Separator());
        var all=new System.Windows.Controls.MenuItem{Header="标记已读"};
        // Passes null in place of an asset id for the group.
        all.Click+=(o,e)=>MarkRead(group,null); menu.Items.Add(all);
        menu.PlacementTarget=panel; menu.IsOpen=true; }
    /// <summary>
    /// Invalid input returns false and changes nothing. A null target writes the normalized color
    /// globally and copies it into every layout place with its override cleared. Otherwise only the
    /// target place gets an override.
    /// </summary>
    public bool SetTextColor(PanelWindow target,string value,bool persist=true){ string normal; if(!Appearance.TryColor(value,out normal))return false;
        if(target==null){State.TextColor=normal;foreach(var p in State.Layout){p.UseGlobalTextColor=true;p.TextColor=normal;}foreach(var w in Panels)w.RefreshTextAppearance();}
        else{target.Place.UseGlobalTextColor=false;target.Place.TextColor=normal;target.RefreshTextAppearance();}
        if(persist)Save(); return true; }
    /// <summary>
    /// The value is clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0. The global branch resets
    /// each place to follow the global value but leaves the place's own stored opacity as it was.
    /// This setter never saves.
    /// </summary>
    internal void SetTextBacking(PanelWindow target,double value){ value=Math.Max(0,Math.Min(1,value));
        if(target==null){State.TextBackingOpacity=value;OverviewMaterial.BackingOpacity=value;
            foreach(var p in State.Layout)p.UseGlobalTextBacking=true;
            foreach(var w in Panels)w.RefreshTextAppearance();}
        else{target.Place.UseGlobalTextBacking=false;target.Place.TextBackingOpacity=value;target.RefreshTextAppearance();} }
    /// <summary>
    /// Uses the same global-versus-target rule as SetTextBacking, applied to the readability
    /// backing flag.
    /// </summary>
    internal void SetReadability(PanelWindow target,bool enabled){
        if(target==null){State.ReadabilityBacking=enabled;foreach(var p in State.Layout)p.UseGlobalReadability=true;
            foreach(var w in Panels)w.RefreshTextAppearance();}
        else{target.Place.UseGlobalReadability=false;target.Place.ReadabilityBacking=enabled;target.RefreshTextAppearance();} }
    public System.Windows.Window CreateTransparencyDialog(PanelWindow target=null){
        var win=UI.Dialog("外观",430);
        var root=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(20)};
        // The scroll height is the window's BodyLimit minus 12, but never below 220: a BodyLimit
        // of 500 gives 488, and 200 gives 220. The cast requires UI.Dialog's window to be a
        // DesignedWindow.
        win.Content=new System.Windows.Controls.ScrollViewer{Content=root,MaxHeight=Math.Max(220,((DesignedWindow)win).BodyLimit-12),VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled};
        // With a target, item 0 names that panel's kind (group, main window, widget or module) and
        // item 1 means all modules. Without one, "all modules" is the only item.
        var scope=new System.Windows.Controls.ComboBox{Name="AppearanceScope",
            ItemsSource=target==null?new[]{"全部模块"}:new[]{target.Key.StartsWith("group:")?"仅此分区":target.Key=="tasks"?"仅主窗口":target.ContentWidget?"仅此小组件":"仅此模块","全部模块"},SelectedIndex=0,Margin=new System.Windows.Thickness(3)};
        root.Children.Add(scope);
        // Evaluated on every use, so changing the combo selection redirects later edits between
        // the target place and the global state.
        Func<bool> local=()=>target!=null&&scope.SelectedIndex==0;
        // refresh sets slider values from code, which fires ValueChanged. The updating flag limits
        // the handlers to their labels, so merely switching scope does not write values back or
        // reset every place's override flags.
        bool updating=false;Action updatePreview=null;
        System.Windows.Controls.Button reset=null;
        reset=UI.Button("恢复 ▾",()=>{var menu=new System.Windows.Controls.ContextMenu();
            var color=new System.Windows.Controls.MenuItem{Header="恢复默认文字颜色"};
            // A reset color is not saved here; the Closed handler at the end saves it.
            color.Click+=(o,e)=>SetTextColor(local()?target:null,"#28372E",false);
            menu.Items.Add(color);
            if(local()){var scoped=new System.Windows.Controls.MenuItem{Header="恢复为整体外观"};
                scoped.Click+=(o,e)=>{target.Place.UseGlobalOpacity=true;target.Place.UseGlobalTextColor=true;
                    target.Place.UseGlobalTextBacking=true;target.Place.UseGlobalReadability=true;
                    target.ApplyShape();target.RefreshTextAppearance();};
                menu.Items.Add(scoped);}
            // Raising SelectionChanged on the combo once the menu closes runs refresh, so the
            // controls show the values that were just restored.
            menu.Closed+=(o,e)=>scope.RaiseEvent(new System.Windows.Controls.SelectionChangedEventArgs(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,new object[0],new object[0]));
            reset.ContextMenu=menu;menu.PlacementTarget=reset;menu.IsOpen=true;});
        reset.Name="AppearanceRestore";reset.Background=System.Windows.Media.Brushes.Transparent;
        reset.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;reset.FontSize=11;
        root.Children.Add(reset);
        var label=UI.Text("",14);
        label.FontWeight=System.Windows.FontWeights.SemiBold;
        root.Children.Add(label);
        // The slider shows transparency as a percentage: an opacity of 0.85 shows 15. The range
        // stops at 75, so opacity can go no lower than 0.25.
        var slider=new System.Windows.Controls.Slider{Name="AppearanceBackgroundTransparency",FocusVisualStyle=null,Minimum=0,Maximum=75,
            Value=Math.Round((1-(target==null?State.SurfaceOpacity:target.EffectiveOpacity))*100),
            TickFrequency=1,IsSnapToTickEnabled=true,Margin=new System.Windows.Thickness(5,16,5,12),
            AutoToolTipPlacement=System.Windows.Controls.Primitives.AutoToolTipPlacement.BottomRight};
        root.Children.Add(slider);
        label.Text="背景透明度 "+slider.Value.ToString("0")+"%";
        slider.ValueChanged+=(o,e)=>{label.Text="背景透明度 "+slider.Value.ToString("0")+"%";
            // The label still follows the slider during refresh, but the new value is applied only
            // when the user moves it: 40 gives an opacity of 0.6.
            if(updating)return;
            if(local())SetLocalTransparency(target,1-slider.Value/100,false);
            else SetGlobalTransparency(1-slider.Value/100,false);
            if(updatePreview!=null)updatePreview();};
        root.Children.Add(UI.Text("0% 不透明 · 75% 最透明",11));
        var backingLabel=UI.Text("文字底色透明度",14);
        backingLabel.FontWeight=System.Windows.FontWeights.SemiBold;
        root.Children.Add(backingLabel);
        // The initial value is not rounded, unlike the background slider. The label text is filled
        // in by refresh.
        var backingSlider=new System.Windows.Controls.Slider{Name="GlobalTextBackingTransparency",Minimum=0,Maximum=100,
            Value=(1-(local()?target.EffectiveTextBackingOpacity:State.TextBackingOpacity))*100,
            TickFrequency=1,IsSnapToTickEnabled=true,FocusVisualStyle=null,Margin=new System.Windows.Thickness(5,8,5,8)};
        root.Children.Add(backingSlider);
        backingSlider.ValueChanged+=(o,e)=>{backingLabel.Text="文字底色透明度 "+backingSlider.Value.ToString("0")+"%";
            if(updating)return;
            SetTextBacking(local()?target:null,1-backingSlider.Value/100);
            if(updatePreview!=null)updatePreview();};
        var backingHint=UI.Text("0% 不透明 · 100% 透明；文字和图标保持清晰",11);
        root.Children.Add(backingHint);
        var materialHint=UI.Text("",11);materialHint.Name="AppearanceMaterialHint";
        root.Children.Add(materialHint);
        var colorLabel=UI.Text("文字颜色",14);colorLabel.FontWeight=System.Windows.FontWeights.SemiBold;
        colorLabel.Margin=new System.Windows.Thickness(3,18,3,6);root.Children.Add(colorLabel);
        var sample=UI.Text("由我  09:30  待办与文件",16);sample.Margin=new System.Windows.Thickness(12);
        var preview=new System.Windows.Controls.Border{Name="AppearancePreview",
            Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(227,234,229)),
            CornerRadius=new System.Windows.CornerRadius(10),Child=sample,Margin=new System.Windows.Thickness(3)};
        root.Children.Add(preview);
        // sample was first placed directly in preview, so it must be detached before it can become
        // the child of previewInner; a WPF element can have only one parent.
        preview.Child=null;
        var previewInner=new System.Windows.Controls.Border{Name="AppearancePreviewBacking",
            CornerRadius=new System.Windows.CornerRadius(8),Margin=new System.Windows.Thickness(6),
            Child=sample};
        preview.Child=previewInner;
        // Paints the preview from the scoped state. The surface color string must be one
        // ColorConverter accepts. Content widgets get a transparent inner backing because the
        // backing controls do not apply to them.
        updatePreview=()=>{
            var widget=local()&&target.ContentWidget;
            double opacity=local()?target.EffectiveOpacity:State.SurfaceOpacity;
            var color=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(local()?target.Place.Color:State.BaseSurfaceColor);
            preview.Background=new System.Windows.Media.SolidColorBrush(color){Opacity=opacity};
            previewInner.Background=widget?System.Windows.Media.Brushes.Transparent:new System.Windows.Media.SolidColorBrush((((System.Windows.Media.SolidColorBrush)OverviewMaterial.B("ControlSurface")).Color)){Opacity=local()?target.EffectiveTextBackingOpacity:State.TextBackingOpacity};
        };
        var colors=new System.Windows.Controls.WrapPanel{Margin=new System.Windows.Thickness(3,8,3,8)};root.Children.Add(colors);
        var field=UI.Input(local()?target.EffectiveTextColor:Appearance.Normalize(State.TextColor));field.Width=112;field.MaxLength=7;field.ToolTip="RGB 色值，例如 #28372E";
        var feedback=UI.Text("",11);feedback.Foreground=System.Windows.Media.Brushes.Firebrick;

        System.Windows.Controls.CheckBox readable=null;
        // Pulls every control back from the currently scoped state. Backing controls are hidden
        // for content widgets, and the hint text is chosen by scope.
        Action refresh=()=>{updating=true;
            bool widget=local()&&target.ContentWidget;
            backingLabel.Visibility=backingSlider.Visibility=backingHint.Visibility=
                widget?System.Windows.Visibility.Collapsed:System.Windows.Visibility.Visible;
            materialHint.Text=widget?"当前小组件使用单层底色；背景透明度控制整卡，文字和图标保持清晰。":local()?"当前窗口保留原有层次，文字底色可独立调整。":"全部模块：小组件为单层底色；主窗口和分区保留原有层次，文字底色仅影响后者。";
            backingSlider.Value=(1-(local()?target.EffectiveTextBackingOpacity:State.TextBackingOpacity))*100;
            backingLabel.Text="文字底色透明度 "+backingSlider.Value.ToString("0")+"%";
            if(readable!=null)readable.IsChecked=local()?target.EffectiveReadabilityBacking:State.ReadabilityBacking;
            slider.Value=Math.Round((1-(local()?target.EffectiveOpacity:State.SurfaceOpacity))*100);
            field.Text=local()?target.EffectiveTextColor:Appearance.Normalize(State.TextColor);
            var c=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(field.Text);
            sample.Foreground=new System.Windows.Media.SolidColorBrush(c);
            if(updatePreview!=null)updatePreview();
            updating=false;};
        // On success the feedback is cleared and refresh repaints the sample. On failure the state
        // is unchanged and a hint asks for a six-digit RGB value.
        Action<string> apply=color=>{
            if(SetTextColor(local()?target:null,color,false)){feedback.Text="";refresh();}
            else feedback.Text="请输入六位 RGB 色值，例如 #28372E。";};
        // Since C# 5 each foreach iteration gets a fresh palette variable, so each swatch applies
        // its own color.
        foreach(string palette in new[]{"#28372E","#18243A","#664439","#405576","#FFFFFF"}){
            var button=UI.Button("",()=>apply(palette));button.Width=button.Height=30;button.Padding=new System.Windows.Thickness(0);
            button.ToolTip=palette;button.Background=new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(palette));
            button.BorderBrush=System.Windows.Media.Brushes.Gray;
            button.Content=new System.Windows.Controls.Border{Width=22,Height=22,CornerRadius=new System.Windows.CornerRadius(11),
                BorderThickness=new System.Windows.Thickness(1),
                BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(174,188,181)),Background=button.Background};
            colors.Children.Add(button);}
        var custom=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
        custom.Children.Add(field);custom.Children.Add(UI.Button("应用颜色",()=>apply(field.Text)));
        root.Children.Add(custom);root.Children.Add(feedback);
        // Switching scope reloads every control for the new scope.
        scope.SelectionChanged+=(o,e)=>refresh();
        var actions=new System.Windows.Controls.WrapPanel{Margin=new System.Windows.Thickness(0,12,0,0)};
        actions.Children.Add(UI.Button("完成",()=>win.Close()));root.Children.Add(actions);refresh();
        // Edits made while the dialog is open are not saved on their own; this single Save on
        // close stores them.
        win.Closed+=(o,e)=>Save();return win;
    }
}
}
