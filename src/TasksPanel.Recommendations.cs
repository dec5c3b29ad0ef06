/*
 * Builds the tool suggestions for tasks and capture drafts, the compact overview task list, a
 * tools menu and the dialog for external tools (AI, map, weather, notes). TaskToolRules.Recommend
 * returns an ordered list of tool names. RecommendedActions turns that list into a main button, an
 * attach-files button and a "more" menu, and every one of them calls OpenRecommendedTool. The
 * dialog saves either into the task's PlanInfo or into the draft fields (draftLocation,
 * draftToolNote), then calls RefreshReviewRecommendations to redraw. The summary refreshes compare
 * a stored summarySignature so that an unchanged list is not rebuilt.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Text; using System.Text.RegularExpressions; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Data; using System.Windows.Shapes; using System.Windows.Threading; using System.Windows.Automation;

namespace Norvetra
{
    public partial class TasksPanel : PanelWindow
    {
        /// <summary>
        /// Builds a two-column strip with an 8-pixel gap: column 0 holds the top suggested tool and
        /// column 2 the attach-files button. The suggestions plus a fixed set of tools are also
        /// reachable from the right-click menu.
        /// </summary>
        FrameworkElement LegacyRecommendedActions(string text, Todo task = null)
        {
            var suggested = TaskToolRules.Recommend(text);
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 8), Height = 34 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The budget parsed from the text is only a fallback, used when neither the draft nor
            // the task's plan holds a budget.
            TaskBudget parsedBudget; TaskToolRules.Budget(text, out parsedBudget);
            var budget = task == null ? draftBudget : PlanInfo(task).Budget;
            if (budget == null) budget = parsedBudget;
            if (suggested.Count > 0)
            {
                // When "资料" is first but "计时" is also suggested, the timer takes the main slot,
                // because files already have their own button. For example, suggestions
                // ["资料","计时"] make the main button open "计时".
                var tool = suggested[0] == "资料" && suggested.Contains("计时") ? "计时" : suggested[0];
                var first = Small(ToolLabel(tool, budget), () => OpenRecommendedTool(tool, task));
                first.Background = Brushes.Transparent; first.HorizontalContentAlignment = HorizontalAlignment.Center; first.ToolTip = tool;
                first.Content = ToolActionLabel(tool, ToolLabel(tool, budget));
                grid.Children.Add(first);
            }
            var attach = Small("添加工作文件", () => OpenRecommendedTool("资料", task));
            attach.Background = Brushes.Transparent; attach.Content = ToolActionLabel("资料", "添加工作文件"); Grid.SetColumn(attach, 2); grid.Children.Add(attach);
            var menu = new ContextMenu();
            // Distinct keeps the first occurrence, so suggested tools keep their order and fixed
            // extras that were already suggested are not repeated. `selected` copies the loop
            // variable for the click closure.
            foreach(var tool in suggested.Concat(new[]{"计算器","地图","天气","AI","计时"}).Distinct())
            { var selected = tool; var item = new MenuItem { Header = ToolLabel(tool,budget) }; item.Click += (o,e)=>OpenRecommendedTool(selected,task); menu.Items.Add(item); }
            grid.ContextMenu = menu; grid.ToolTip = "右键查看其他工具"; return grid;
        }
        void LegacyRefreshReviewRecommendations()
        {
            // reviewTools is null until the review panel exists, so nothing is drawn before then.
            if(reviewTools==null) return;
            reviewTools.Children.Clear();
            // The panel is rebuilt from scratch on each call, and clearing first stops repeated
            // refreshes from stacking duplicate rows. Each following line adds a status line only
            // for a draft field that is set.
            reviewTools.Children.Add(RecommendedActions(quick.Text));
            if(!string.IsNullOrWhiteSpace(draftLocation)) reviewTools.Children.Add(UI.Text("已确认地点："+draftLocation,12));
            if(!string.IsNullOrWhiteSpace(draftToolNote)) reviewTools.Children.Add(UI.Text("已记录下一步",12));
            if(draftBudget!=null) reviewTools.Children.Add(UI.Text("已保存预算："+draftBudget.Describe(),12));
            if(SaveFailureVisible) reviewTools.Children.Add(UI.Text("保存失败，输入已保留，请重试",12));
            if(reviewFiles.Length>0) reviewTools.Children.Add(UI.Text("已关联 "+reviewFiles.Length+" 份资料",12));
        }
        void LegacyBuildTaskToolActions(Todo task, StackPanel content)
        {
            var info=PlanInfo(task);
            if(info.Budget!=null)
            {
                var budget=Small("预算："+info.Budget.Describe(),()=>PresentTaskTool(CreateBudgetWindow(task,false)));
                budget.Background=Brushes.Transparent; budget.HorizontalContentAlignment=HorizontalAlignment.Left;
                content.Children.Add(budget);
            }
            content.Children.Add(RecommendedActions(task.Text,task));
        }
        void RefreshLegacyCompactTasks()
        {
            // The active plan counts only while it is neither done nor deleted; otherwise only the
            // visible tasks are listed.
            var active=App.State.Tasks.FirstOrDefault(t=>t.Id==activePlanId && !t.Done && !t.Deleted); var here=VisibleTasks.ToList();
            // The signature covers the active id plus the id, text and due ticks of the first
            // three visible tasks, so changes further down the list do not trigger a redraw.
            var signature=(active==null?"":active.Id)+"|"+string.Join("|",here.Take(3).Select(t=>t.Id+":"+t.Text+":"+t.Due.Ticks));
            if(summarySignature==signature) return;
            summarySignature=signature; overviewSummary.Children.Clear();
            var lines=new StackPanel();
            if(active!=null) lines.Children.Add(SummaryTask(active,"正在做 · ",true));
            // One more row is shown when a task is active and two when none is, so at most two
            // rows appear. The third argument is true only for the first row added.
            foreach(var task in here.Where(t=>t!=active).Take(active==null?2:1))
                lines.Children.Add(SummaryTask(task,task.Done?"已完成 · ":"接下来 · ",lines.Children.Count==0));
            if(lines.Children.Count==0)
            { var empty=UI.Text("从一件小事开始",15); empty.Margin=new Thickness(0); empty.Foreground=OverviewMaterial.B("Ink"); empty.FontFamily=(FontFamily)OverviewMaterial.Tokens["Font"]; overviewSummary.Children.Add(empty); }
            if(lines.Children.Count>0)
                overviewSummary.Children.Add(OverviewMaterial.Surface(lines,OverviewMaterial.B("ControlSurface"),new Thickness(12,8,12,8),8));
        }
        void RefreshCompactTasks()
        {
            // Joins RowSignature for every visible task, computed at the current time, so row text
            // that depends on the time also forces a rebuild once it changes.
            var here=VisibleTasks; var signature=string.Join("|",here.Select(t=>RowSignature(t,DateTime.Now,null)));
            if(summarySignature==signature) return; summarySignature=signature; overviewSummary.Children.Clear();
            var lines=new StackPanel();
            foreach(var task in here) {
                // A row grows from 42 to 58 pixels only when it has both cancelled-reminder text
                // and a time status, which leaves room for the extra line in column 2.
                var row=new Grid { Height=CancelledReminderText(task).Length>0 && TimeStatus(task,DateTime.Now).Length>0?58:42, Margin=new Thickness(0,0,0,4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(16) }); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(104) });
                row.Children.Add(new Ellipse { Width=9,Height=9,Fill=OverviewLevelBrush(task) });
                var title=UI.Text(task.Text,13); title.Margin=new Thickness(0); title.VerticalAlignment=VerticalAlignment.Center; title.Foreground=OverviewMaterial.B("Ink"); title.TextWrapping=TextWrapping.NoWrap; title.TextTrimming=TextTrimming.CharacterEllipsis;
                Grid.SetColumn(title,1); row.Children.Add(title);
                // The plan deadline takes precedence over the task's due time, and
                // DateTime.MinValue means unset. For example, no deadline and a due time of 3/5
                // 09:00 gives "计划 3/5 09:00"; with neither set the label is empty.
                var info=PlanInfo(task); var effective=info.Deadline==DateTime.MinValue?task.Due:info.Deadline;
                var time=UI.Text(effective==DateTime.MinValue?"":(info.Deadline==DateTime.MinValue?"计划 ":"截止 ")+effective.ToString("M/d HH:mm"),11);
                time.Margin=new Thickness(0); time.VerticalAlignment=VerticalAlignment.Center; time.Foreground=OverviewMaterial.B("Muted");
                time.HorizontalAlignment=HorizontalAlignment.Right; Grid.SetColumn(time,2); time.VerticalAlignment=VerticalAlignment.Top; time.Margin=new Thickness(0,6,0,0); row.Children.Add(time);
                var status=TimeStatusMark(task,DateTime.Now); status.VerticalAlignment=VerticalAlignment.Bottom; status.Margin=new Thickness(0,0,0,3); Grid.SetColumn(status,2); row.Children.Add(status);
                // A single click goes through OpenRecommendedTask. The preview handler catches the
                // second click of a double-click, opens the full editor and marks the event
                // handled.
                var button=Small("",() => OpenRecommendedTask(task)); button.PreviewMouseLeftButtonDown+=(o,e)=>{ if(e.ClickCount==2){ OpenFullTaskEditor(task); e.Handled=true; } }; button.Content=row; button.HorizontalContentAlignment=HorizontalAlignment.Stretch; button.Background=Brushes.Transparent; button.Padding=new Thickness(0); button.ToolTip=task.Text;
                lines.Children.Add(OverviewMaterial.Surface(button,OverviewMaterial.B("RowSurface"),new Thickness(6,3,6,3),8));
            }
            if(here.Count==0) lines.Children.Add(UI.Text("从一件小事开始",15));
            // The viewport shows up to three rows: 54 pixels each, or 70 each if any visible task
            // has the taller layout, and extra rows scroll. For example, five short rows give 3*54
            // = 162; an empty list gets 36 for the placeholder.
            overviewSummary.Children.Add(new ScrollViewer{ Content=lines,Height=here.Count==0?36:Math.Min(3,here.Count)*(here.Any(t=>CancelledReminderText(t).Length>0 && TimeStatus(t,DateTime.Now).Length>0)?70:54),Style=OverviewMaterial.ScrollStyle,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled });
        }
        void LegacyOpenTaskToolsMenu()
        {
            // Tools opened from this menu pass a null task and independent=true, so their results
            // are not tied to any task.
            var menu = new ContextMenu(); var calculator = new MenuItem { Header = "独立计算器" }; calculator.Click += delegate { PresentTaskTool(CreateBudgetWindow(null,true)); }; menu.Items.Add(calculator);
            foreach (var name in new[] { "地图", "天气", "AI" }) { var item = new MenuItem { Header = name }; item.Click += delegate { PresentTaskTool(CreateExternalToolWindow(name, null, true)); }; menu.Items.Add(item); }
            var preferences=new MenuItem{Header="工具偏好"}; preferences.Click+=delegate{PresentTaskTool(CreateToolPreferences());}; menu.Items.Add(preferences);
            var settings=new MenuItem{Header="设置"}; settings.Click+=delegate{SettingsMenu();}; menu.Items.Add(settings);
            menu.PlacementTarget = overviewHeader; menu.IsOpen = true;
        }
        /// <summary>
        /// Only windows whose title is in this list are counted as tool_opened. In isolated mode
        /// the window is still recorded as LastTaskTool but is neither owned nor shown.
        /// </summary>
        void PresentTaskTool(Window win) { if(new[]{"计算器","地图与天气","天气","AI辅助","图片处理"}.Contains(win.Title)) App.TrackUsage("tool_opened"); LastTaskTool = win; if(!App.IsIsolated) win.Owner=this; win.WindowStartupLocation=WindowStartupLocation.Manual; if(!App.IsIsolated) win.Show(); }

        internal void OpenRecommendedTask(Todo task)
        {
            // Ignored while capture review is open, or when the task has left App.State or is
            // deleted.
            if (captureReviewOpen || !App.State.Tasks.Contains(task) || task.Deleted) return;
            // A done task is focused and shown in the overview plan instead of being restarted.
            // The active task just re-enters focus, and any other task becomes the active plan.
            if (task.Done) { FocusTask(task); OpenOverviewPlan(); return; }
            if (activePlanId == task.Id) { EnterOverviewFocus(); return; }
            StartPlan(task);
        }

        FrameworkElement RecommendedActions(string text, Todo task = null)
        {
            var suggested = TaskToolRules.Recommend(text); TaskBudget budget = null;
            // A saved location moves "地图" to the front and makes sure "天气" is present, so map and
            // weather become the combined main action.
            if (task != null && !string.IsNullOrWhiteSpace(PlanInfo(task).Location))
            {
                suggested.Remove("地图"); suggested.Insert(0,"地图"); if(!suggested.Contains("天气")) suggested.Add("天气");
            }
            // Finished or deleted tasks get no suggestions, which leaves only the attach button
            // and the fixed menu entries.
            if (task != null && (task.Done || task.Deleted)) suggested.Clear();
            var panel = new StackPanel(); var grid = new Grid { Margin = new Thickness(0, 8, 0, 0), Height = 34 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) }); grid.ColumnDefinitions.Add(new ColumnDefinition());
            // "资料" never takes the main slot because the attach button already covers it.
            // continuous is true only for the map-plus-weather case.
            var first = suggested.FirstOrDefault(); if(first=="资料") first=null; var continuous=first=="地图" && suggested.Contains("天气");
            Action<string> open = tool => OpenRecommendedTool(tool, task);
            if (first != null)
            {
                var label = TaskToolRules.Label(first, text, budget, continuous);
                var one = Small(label, () => open(first)); one.Background = Brushes.Transparent; one.Content = ToolActionLabel(first,label); one.HorizontalContentAlignment = HorizontalAlignment.Center; one.ToolTip = label; grid.Children.Add(one);
            }
            var attach = Small("添加工作文件", () => OpenRecommendedTool("资料", task)); attach.Content = ToolActionLabel("资料", "添加工作文件"); attach.Background = Brushes.Transparent;
            // With no main tool, the attach button spans all three columns.
            Grid.SetColumn(attach, first==null?0:2); if(first==null) Grid.SetColumnSpan(attach,3); grid.Children.Add(attach); panel.Children.Add(grid);

            // The action passed here does nothing; the Click handler added below opens the menu
            // under the button.
            var more = Small("更多工具 ▾",()=>{});
            more.Name="RecommendedMore"; more.Height = 24; more.HorizontalAlignment = HorizontalAlignment.Right; more.Margin = new Thickness(0, 0, 0, 4); more.Background = Brushes.Transparent;
            // "天气" is folded into "地图" because the map entry is labelled as route and weather, and
            // Distinct then drops the duplicate. Tag carries the tool name.
            var menu = new ContextMenu(); foreach (var tool in suggested.Select(t => t=="天气"?"地图":t).Concat(new[]{"计算器","地图","AI","计时"}).Distinct()) { var selected = tool; var item = new MenuItem { Header = tool == "地图" ? "路线与天气" : TaskToolRules.Label(tool,text,budget,false), Tag = tool }; item.Click += (o,e)=>OpenRecommendedTool(selected,task); menu.Items.Add(item); }
            more.ContextMenu = menu; more.Click += (o,e)=>{ menu.PlacementTarget=more; menu.IsOpen=true; }; more.Content=WidgetIcons.Make("down",16); more.Width=24; more.ToolTip="更多工具";
            // A fourth 28-pixel column is added after the three base columns to hold the icon-only
            // button.
            AutomationProperties.SetName(more,"更多工具"); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(28)}); Grid.SetColumn(more,3); grid.Children.Add(more);
            return panel;
        }
        /// <summary>
        /// Returns false instead of throwing on any failure. When the test hook is set it replaces
        /// the clipboard, and isolated mode never touches the clipboard.
        /// </summary>
        bool CopyToolText(string text)
        {
            try {
                if (CopyTextForTest != null) return CopyTextForTest(text);
                if (App.IsIsolated) return false;
                Clipboard.SetText(text); return true;
            } catch { return false; }
        }
        internal Window LegacyCreateExternalToolWindow(string tool, Todo task=null, bool independent=false)
        {
            // The revision is taken when the window is created; on close, the review refresh runs
            // only if the draft revision is still the same.
            var revision=captureDraftRevision;
            var title = independent ? "独立使用" : task == null ? quick.Text : task.Text;
            var info = task == null ? null : PlanInfo(task);
            // Prefill values come from the task's plan, or from the draft fields when there is no
            // task.
            var oldLocation = info == null ? draftLocation : info.Location;
            var oldNote = info == null ? draftToolNote : info.Note;
            var win = UI.Dialog(tool, 360);
            var panel = new StackPanel { Margin = new Thickness(14) }; win.Content = panel;
            var context = UI.Text(independent ? "独立使用 · 结果不会关联任务" : "关联："+title, 12); context.TextWrapping = TextWrapping.Wrap; context.TextTrimming = TextTrimming.CharacterEllipsis; context.MaxHeight = 42; context.ToolTip = context.Text; panel.Children.Add(context);
            var status = UI.Text("", 12); status.TextWrapping = TextWrapping.Wrap;
            // `&&` binds tighter than `||`, so `HasTaskMaterial(task)` counts only when a task exists.
            // Independent windows never report draft material.
            Func<bool> valid = () => !independent && (reviewFiles.Length > 0 || !string.IsNullOrWhiteSpace(draftLocation) || draftBudget != null || !string.IsNullOrWhiteSpace(draftToolNote) || task != null && HasTaskMaterial(task));
            TextBox location = null, prompt = null; ComboBox platform = null;
            var aiTool = tool == "AI"; var noteTool = tool == "记下结果／下一步";
            // Only shortcuts whose URL passes ExternalToolLinks.Safe are offered, and the combo
            // box indices line up with this list.
            var choices = App.State.AiShortcuts.Where(a=>ExternalToolLinks.Safe(a.Url)).ToList();
            if (aiTool)
            {
                panel.Children.Add(UI.Text("准备问题", 14));
                prompt = UI.Input(ExternalToolLinks.Prompt(independent ? "请填写要处理的问题" : title, independent ? "" : oldNote)); prompt.Name="ToolPrompt"; prompt.AcceptsReturn=true; prompt.TextWrapping=TextWrapping.Wrap; prompt.Height=130; prompt.VerticalScrollBarVisibility=ScrollBarVisibility.Auto; panel.Children.Add(prompt);
                // Preselects the stored default AI. Only when no default is stored at all does it
                // fall back to the first choice; a stored default that is missing from the list
                // leaves the index at -1.
                platform = new ComboBox { Name="ToolPlatform",ItemsSource = choices.Select(a => a.Name).ToArray(), SelectedIndex = choices.FindIndex(a => a.Url == App.State.DefaultExternalAiUrl), Margin = new Thickness(0, 8, 0, 8) }; if (platform.SelectedIndex < 0 && string.IsNullOrEmpty(App.State.DefaultExternalAiUrl) && choices.Count > 0) platform.SelectedIndex = 0; panel.Children.Add(platform);
                panel.Children.Add(UI.Text("复制后在平台中粘贴发送。由我不会自动提交问题或上传文件。", 11));
                // Writes the prompt, reads it back and compares before opening the URL; a mismatch
                // throws the verification error, which gets its own message. With the test hook,
                // the text handed to the hook stands in for the read-back. Independent use records
                // an empty result.
                panel.Children.Add(UI.Primary("复制问题并打开 AI", () => { string copied=null; try{ var url=choices[platform.SelectedIndex].Url; var text = LimitToolText(prompt.Text ?? ""); if (CopyTextForTest != null) { copied=text; CopyTextForTest(text); } else if (App.IsIsolated) throw new InvalidOperationException("isolated"); else { copied=Clipboard.GetText(); Clipboard.SetText(text); } var reread = CopyTextForTest != null ? copied : Clipboard.GetText(); if(reread!=text) throw new InvalidOperationException("clipboard verification failed"); Process.Start(url); if(task!=null) RecordToolResult(task,"AI", independent?"":"已复制问题并打开 AI"); status.Text="已复制问题并打开 AI"; } catch(Exception e){ status.Text=e is InvalidOperationException && e.Message=="clipboard verification failed" ? "剪贴板写入验证失败，请重试" : "AI 平台打开失败，请重试"; status.ToolTip=e.Message; } }));
            }
            else if (!noteTool)
            {
                panel.Children.Add(UI.Text(tool=="天气"?"天气地点／城市":"目的地（请确认具体地址）",14)); location=UI.Input(independent?"":oldLocation); location.Name="ToolLocation"; panel.Children.Add(location);
                var date=task==null?PreviewTime.Due:task.Due;
                panel.Children.Add(UI.Text("计划日期："+(independent||date==DateTime.MinValue?"未设置":date.ToString("yyyy/M/d"))+" · 请在平台确认对应日期",11));
                Action<bool> open = map => {
                    try {
                        // An ApplicationException message is shown to the user as is, while other
                        // errors map to generic retry messages in the catch below.
                        if(string.IsNullOrWhiteSpace(location.Text)) throw new ApplicationException("目的地为必填因素；请另外说明时间、人数和出行方式保持匿名");
                        string value = LimitToolText(location.Text) ?? "";
                        string copied=null;
                        // Only the map path copies and verifies the location; the weather path
                        // opens directly.
                        if(map && CopyTextForTest!=null){ copied=value; CopyTextForTest(value); }
                        else if(map && App.IsIsolated) throw new InvalidOperationException("isolated");
                        else if(map){copied=Clipboard.GetText(); Clipboard.SetText(value);}
                        if(map && (CopyTextForTest!=null ? copied : Clipboard.GetText())!=value) throw new InvalidOperationException("clipboard verification failed");
                        // The URL escapes the raw input text, not the length-limited value that
                        // was copied.
                        if (map) Process.Start("https://uri.amap.com/navigation?to=" + Uri.EscapeDataString(location.Text));
                        else Process.Start("https://weather.cma.gov.cn/web/search.html?keyword=" + Uri.EscapeDataString(location.Text));
                        // status.Text is assigned inside the call, so the message on screen
                        // matches the recorded result.
                        if (task != null) RecordToolResult(task, map?"地图":"天气", status.Text=(map?"已打开地图查看路线":"已复制地点并打开天气"));
                    }
                    catch(Exception e) {
                        status.Text = e is InvalidOperationException && e.Message=="clipboard verification failed" ? "剪贴板写入验证失败，请重试" : (e is ApplicationException ? e.Message : (map ? "地图打开失败，请重试" : "天气打开失败，请重试"));
                        status.ToolTip = e.Message;
                    }
                };
                if(tool!="天气") panel.Children.Add(UI.Primary("打开地图查看路线",()=>open(true)));
                if(tool!="地图") panel.Children.Add(UI.Button("复制地点并查看天气",()=>open(false)));
                // For a draft, the previous location is restored if Save throws, and the exception
                // still propagates.
                if(!independent) panel.Children.Add(UI.Button("保存地点到这件事",()=>{{if(task!=null){info.Location=LimitToolText(location.Text);Save(); RecordToolResult(task, "地图／天气", "地点已保存");} else {var old=draftLocation; draftLocation=LimitToolText(location.Text); try{Save();}catch{draftLocation=old;throw;}} RefreshReviewRecommendations(); status.Text="已保存"; }}));
            }
            if (!independent)
            {
                panel.Children.Add(UI.Text("记下结果／下一步",14)); var toolNote=UI.Input(oldNote); toolNote.Name="ToolNote"; toolNote.AcceptsReturn=true; toolNote.TextWrapping=TextWrapping.Wrap; toolNote.Height=90; toolNote.VerticalScrollBarVisibility=ScrollBarVisibility.Auto; panel.Children.Add(toolNote);
                // Uses the same rollback as saving a location: a draft note is restored if Save
                // fails, and a task note goes to its plan.
                panel.Children.Add(UI.Button("保存结果／下一步",()=>{if(task!=null){info.Note=LimitToolText(toolNote.Text);Save();RecordToolResult(task,tool,"结果已保存");} else {var old=draftToolNote; draftToolNote=LimitToolText(toolNote.Text); try{Save();}catch{draftToolNote=old;throw;}} RefreshReviewRecommendations(); status.Text="已保存"; }));
            }
            panel.Children.Add(status); if(!noteTool) panel.Children.Add(UI.Button("工具偏好",()=>PresentTaskTool(CreateToolPreferences())));
            panel.Children.Add(UI.Button("关闭",()=>{
                // CancelDraftTool is told whether any draft or task material exists, and a false
                // result keeps the window open.
                if(!CancelDraftTool(win,tool,task,independent,valid())) return;
                if(captureReviewOpen && captureDraftRevision==revision)
                {
                    // Draft windows refresh the review panel; task and independent windows redraw
                    // the overview instead.
                    if(!independent && task==null) RefreshReviewRecommendations(); else Overview();
                }
            }));
            return win;
        }
    }
}
