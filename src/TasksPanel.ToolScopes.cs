/*
 * Helper objects behind the task panel's tool windows: an edit record with do and undo, a budget
 * calculator with a keypad, a location and AI-prompt tool with a note editor, and a
 * weather-and-route scope. Each tool targets either a saved task or, when task is null, the
 * capture draft. Before saving, it checks that the task is still in state and not deleted, or that
 * the draft text and revision still match what the window opened with. Task saves go through
 * panel.CommitTaskChange with an apply lambda and an undo lambda. Draft saves write the panel's
 * draft fields and then call RefreshCaptureReview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra {
public partial class TasksPanel : PanelWindow {
 /// <summary>
 /// Pre-order depth-first walk: each child is yielded before its descendants, and only children
 /// that are Panels are descended into. The foreach casts every child to FrameworkElement, so any
 /// other UIElement child throws InvalidCastException.
 /// </summary>
 static IEnumerable<FrameworkElement> ReviewElements(Panel root){foreach(FrameworkElement child in root.Children){yield return child; var panel=child as Panel; if(panel!=null)foreach(var descendant in ReviewElements(panel))yield return descendant;}}
 private sealed partial class TaskEditorScope{
  /// <summary>
  /// Holds a few new values plus a snapshot of every old value, so Apply and Revert form a do/undo
  /// pair. Location, group, priority, flags, repeat and assets are not stored here; Apply reads
  /// them live from the editor controls.
  /// </summary>
  internal sealed class TaskEditChange{public TaskEditorScope editor;public string newTitle;public DateTime due;public DateTime reminder;public DateTime newDeadline;public string oldTitle;public string oldLocation;public string oldGroup;public string oldRepeat;public bool oldToday;public bool oldManual;public bool oldAll;public bool oldDisabled;public bool oldFired;public int oldPriority;public DateTime oldDue;public DateTime oldRemind;public DateTime oldDeadline;public List<string> oldAssets;
   /// <summary>
   /// Group index 0 means no group; higher indexes are offset by one, so index 3 gives
   /// groupKeys[2]. Priority is the index minus one, so index 0 gives -1, and PriorityManual is set
   /// only when that differs from the snapshot. Reminder index 4 or all-day disables the reminder.
   /// Repeat index 1 is daily, 2 is weekly, anything else is none. Fired is cleared only when due,
   /// reminder time or the disabled flag changed, so an edited reminder can fire again.
   /// </summary>
   internal void Apply(){editor.task.Text=newTitle;editor.info.Location=editor.location.Text;editor.task.TodayPinned=editor.today.IsChecked==true;editor.task.Group=editor.groups.SelectedIndex<=0?"":editor.groupKeys[editor.groups.SelectedIndex-1];editor.info.Priority=editor.priority.SelectedIndex-1;if(editor.info.Priority!=oldPriority)editor.info.PriorityManual=true;editor.task.Due=due;editor.task.RemindAt=reminder;editor.task.ReminderDisabled=editor.remind.SelectedIndex==4||editor.all.IsChecked==true;editor.task.AllDay=editor.all.IsChecked==true;editor.task.Repeat=editor.repeat.SelectedIndex==1?"daily":editor.repeat.SelectedIndex==2?"weekly":"none";if(due!=oldDue||reminder!=oldRemind||editor.task.ReminderDisabled!=oldDisabled)editor.task.Fired=false;editor.info.Deadline=newDeadline;editor.task.AssetIds=editor.selected.ToList();}
   /// <summary>
   /// Restores PriorityManual and Fired as well, since Apply may change them as side effects;
   /// AssetIds gets the snapshot list itself.
   /// </summary>
   internal void Revert(){editor.task.Text=oldTitle;editor.info.Location=oldLocation;editor.task.TodayPinned=oldToday;editor.task.Group=oldGroup;editor.info.Priority=oldPriority;editor.info.PriorityManual=oldManual;editor.task.Due=oldDue;editor.task.RemindAt=oldRemind;editor.task.ReminderDisabled=oldDisabled;editor.task.AllDay=oldAll;editor.task.Repeat=oldRepeat;editor.task.Fired=oldFired;editor.info.Deadline=oldDeadline;editor.task.AssetIds=oldAssets;}}
 }
 /// <summary>
 /// State for one calculator window. Revision and context record the draft as it was at open time.
 /// When independent is set, the target task is picked from chooseTask. The handlers call the
 /// evaluate delegate rather than Evaluate directly.
 /// </summary>
 private sealed class BudgetCalculator{public long revision;public string context;public Window win;public TextBox expression;public List<Todo> targets;public ComboBox chooseTask;public TextBlock result;public TextBox unit;public TaskBudget calculated;public Action evaluate;public TasksPanel panel;public Todo task;public bool independent;
  /// <summary>
  /// On a successful parse, stores a budget with the expression and unit trimmed; on failure,
  /// calculated becomes null and the result shows the calculator's error text.
  /// </summary>
  public void Evaluate(){decimal t;string e;calculated=LocalCalculator.Try(expression.Text,out t,out e)?new TaskBudget{Expression=expression.Text.Trim(),Result=t,Unit=unit.Text.Trim()}:null;result.Text=calculated==null?e:calculated.Describe();}
  public void OnExpressionChanged(object o,TextChangedEventArgs e){evaluate();}
  public void OnUnitChanged(object o,TextChangedEventArgs e){evaluate();}
  public void Reevaluate(){evaluate();}
  /// <summary>
  /// Re-evaluates first, so the saved budget always reflects the current expression and unit.
  /// </summary>
  public void Apply(){evaluate();
   if(calculated==null)return;
   // Index 0 of chooseTask is a no-task entry and targets are offset by one, e.g. index 2 gives
   // targets[1]. With no selection the window stays open and shows a note.
   if(independent){if(chooseTask.SelectedIndex<=0){result.Text=calculated.Describe()+" · 未关联任务";return;}task=targets[chooseTask.SelectedIndex-1];}
   // Draft path: saves only while the capture review is open, the quick text equals context and
   // the draft revision is unchanged. Task path: the undo lambda restores the previous budget. On
   // success, renderedSignature is cleared so Render redraws instead of skipping.
   if(task==null){if(!panel.captureReviewOpen||panel.quick.Text!=context||panel.captureDraftRevision!=revision){result.Text="任务草稿已改变，请从当前任务重新打开";return;}panel.draftBudget=calculated;panel.RefreshCaptureReview();}
   else{if(!panel.App.State.Tasks.Contains(task)||task.Deleted){result.Text="任务已移除，结果未保存";return;}var info=panel.PlanInfo(task);var previous=info.Budget;if(!panel.CommitTaskChange(()=>info.Budget=calculated,()=>info.Budget=previous,"预算已保存")){result.Text="保存失败，算式已保留，可重试";return;}panel.renderedSignature=null;panel.Render();}
   // Reached only after a successful save; every failure branch above returns early and leaves the
   // window open with its input intact.
   win.Close();}
  public void Close(){win.Close();}
 }
 /// <summary>
 /// One key label clears the text, another removes the last character (no change when empty), and
 /// any other key is appended. The caret is then moved to the end.
 /// </summary>
 private sealed class KeypadKey{public BudgetCalculator calculator;public string key;public void Press(){calculator.expression.Text=key=="清除"?"":key=="退格"?(calculator.expression.Text.Length==0?"":calculator.expression.Text.Substring(0,calculator.expression.Text.Length-1)):calculator.expression.Text+key;calculator.expression.CaretIndex=calculator.expression.Text.Length;}}
 /// <summary>
 /// oldLocation and oldNote hold the values seen when the window opened and act as an optimistic
 /// concurrency check. The valid delegate guards every action.
 /// </summary>
 private sealed class ToolScope{public long revision;public string title;public PlanDetail info;public string oldLocation;public string oldNote;public Window win;public TextBlock status;public Func<bool> valid;public TextBox location;public TextBox prompt;public ComboBox platform;public List<AiShortcut> choices;public TasksPanel panel;public Todo task;public bool independent;
  /// <summary>
  /// Independent tools are always valid. On failure, the status text explains why before false is
  /// returned.
  /// </summary>
  public bool IsContextValid(){if(independent)return true;
   if(task!=null){if(!panel.App.State.Tasks.Contains(task)||task.Deleted){status.Text="任务已移除，请从当前任务重新打开。";return false;}return true;}
   if(!panel.captureReviewOpen||panel.quick.Text!=title||panel.captureDraftRevision!=revision){status.Text="草稿已改变，请从当前草稿重新打开。";return false;}
   return true;}
  /// <summary>
  /// The prompt must be copied before the platform is opened. The platform index maps straight into
  /// choices, with no offset.
  /// </summary>
  public void CopyPromptAndOpen(){if(!valid())return;
   if(string.IsNullOrWhiteSpace(prompt.Text)){status.Text="请先填写问题。";return;}
   if(platform.SelectedIndex<0){status.Text="请选择 AI 平台；可在常用 AI 中管理入口。";return;}
   if(!panel.CopyToolText(prompt.Text)){status.Text="复制失败，问题已保留，请重试。";return;}
   status.Text=panel.App.TryOpen(choices[platform.SelectedIndex].Url,false)?"问题已复制，请在平台粘贴。完成后可在下方记下结果。":"问题已复制，但平台打开失败，请重试或手动打开。";}
  /// <summary>
  /// The map is the second option unless the stored default equals the first exactly. The place is
  /// copied for the weather page and for the first map option, whose status texts ask the user to
  /// paste. The other map receives the place inside the URL built by ExternalToolLinks.Map.
  /// </summary>
  public void OpenLocation(bool weather){if(!valid())return;
   if(string.IsNullOrWhiteSpace(location.Text)){status.Text="请先填写地点或城市。";return;}
   string place=location.Text.Trim();
   string map=panel.App.State.DefaultExternalMap=="百度"?"百度":"高德";
   if(weather||map=="百度"){if(!panel.CopyToolText(place)){status.Text="复制地点失败，请重试。";return;}}
   string url=weather?"https://www.weather.com.cn/":ExternalToolLinks.Map(place,map,null);
   status.Text=panel.App.TryOpen(url,false)?(weather?"地点已复制，请在中国天气网选择城市和日期。":map=="百度"?"地点已复制，请在百度地图粘贴搜索并选择路线。":"已打开高德地点搜索，请核对目的地并选择路线及起点。"):"打开失败，地点已保留，请重试。";}
  /// <summary>
  /// Trimmed input; empty input is rejected. After a save, oldLocation advances so later saves from
  /// the same window still pass the concurrency check.
  /// </summary>
  public void SaveLocation(){if(!valid())return;
   string next=location.Text.Trim();
   if(next.Length==0){status.Text="请填写地点。";return;}
   if(task==null){if(panel.draftLocation!=oldLocation){status.Text="地点已在其他窗口修改，请重新打开。";return;}panel.draftLocation=next;oldLocation=next;panel.RefreshCaptureReview();status.Text="地点已保存到草稿。";return;}
   // Refuses if another window changed the location since this one opened; before is captured for
   // the undo lambda.
   if(info.Location!=oldLocation){status.Text="地点已在其他窗口修改，请重新打开。";return;}
   string before=info.Location;
   if(panel.CommitTaskChange(()=>info.Location=next,()=>info.Location=before,"地点已保存")){oldLocation=next;status.Text="地点已保存。";return;}
   status.Text="保存失败，地点输入已保留，请重试。";}
  public void Close(){win.Close();}
 }
 /// <summary>
 /// Turns open(bool) into two parameterless handlers: false opens the map, true opens the weather
 /// page.
 /// </summary>
 private sealed class LocationButtons{public ToolScope tool;public Action<bool> open;public void OpenMap(){open(false);}public void OpenWeather(){open(true);}}
 /// <summary>
 /// Follows the same rules as SaveLocation but for the note, except that an empty note is allowed.
 /// </summary>
 private sealed class NoteEditor{public ToolScope tool;public TextBox note;
  public void Save(){if(!tool.valid())return;
   string next=note.Text.Trim();
   if(tool.task==null){if(tool.panel.draftToolNote!=tool.oldNote){tool.status.Text="继续点已在其他窗口修改，请重新打开。";return;}tool.panel.draftToolNote=next;tool.oldNote=next;tool.panel.RefreshCaptureReview();tool.status.Text="已记到草稿，创建后可继续。";return;}
   if(tool.info.Note!=tool.oldNote){tool.status.Text="继续点已在其他窗口修改，请重新打开。";return;}
   string before=tool.info.Note;
   if(tool.panel.CommitTaskChange(()=>tool.info.Note=next,()=>tool.info.Note=before,"结果与下一步已保存")){tool.oldNote=next;tool.status.Text="已保存，下次进入任务可继续。";return;}
   tool.status.Text="保存失败，输入已保留，请重试。";}
 }
 /// <summary>
 /// The test hook, when set, replaces the real lookup; otherwise the isolation flag is passed on to
 /// the lookup.
 /// </summary>
 async Task<List<WeatherCity>> SearchCityAsync(string name){if(WeatherLookupForTest!=null)return await WeatherLookupForTest(name);return await DirectCitySearch.Lookup(name,App.IsIsolated);}
 /// <summary>
 /// The test hook is checked before the isolation check, so tests can run in isolated mode. Without
 /// the hook, isolated mode throws instead of fetching.
 /// </summary>
 async Task RefreshWeatherCity(WeatherCity city){
  if(WeatherRefreshForTest!=null){await WeatherRefreshForTest(city);return;}
  if(App.IsIsolated)throw new InvalidOperationException("隔离模式不联网");
  await WeatherPanel.FetchForecast(city);}
 private sealed partial class WeatherRouteScope{public long revision;public TextBox cityBox;public string hint;public WeatherCity selected;public bool choosingCity;public DateTime date;public Func<string> dateText;public Button dateButton;public Grid selectors;public Button cityArrow;public TextBlock placeholder;public TextBox address;public TextBlock weather;public TextBlock range;public TextBlock updated;public Button retry;public ContentControl weatherIcon;public TextBlock mapStatus;public string cityFeedback;public bool closed;public int request;public int weatherRequest;public ListBox results;public Action show;public WeatherCity refreshingTarget;public Action refresh;public Action search;public Button route;public bool started;public TasksPanel panel;public Todo task;public bool independent;public Func<bool> contextValid;public ToolDraft serviceDraft;public Action draftChanged;
  /// <summary>
  /// Matches on an exact display name or on equal normalized city names.
  /// </summary>
  public bool MatchesHint(WeatherCity c){return c.Name==hint||DirectCitySearch.Normalize(c.CityName)==DirectCitySearch.Normalize(hint);}
  /// <summary>
  /// Exact comparison with the typed text, with no normalization.
  /// </summary>
  public bool MatchesCityBox(WeatherCity c){return c.Name==cityBox.Text;}
  /// <summary>
  /// When the task's due time falls on the chosen day, describes that time naturally; otherwise
  /// uses month/day plus the abbreviated weekday in the current culture.
  /// </summary>
  public string DescribeDate(){return task!=null&&task.Due!=DateTime.MinValue&&task.Due.Date==date.Date?NaturalTime.Describe(task.Due,false):date.ToString("M/d ddd");}
  /// <summary>
  /// Below 290 px the date button moves to a second row spanning three columns. The two rows are
  /// added once and kept, and wide layouts simply place everything in row 0.
  /// </summary>
  public void OnSelectorsSizeChanged(object o,SizeChangedEventArgs e){bool narrow=selectors.ActualWidth<290;
   if(narrow&&selectors.RowDefinitions.Count==0){selectors.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});selectors.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});}
   Grid.SetRow(dateButton,narrow?1:0);Grid.SetColumn(dateButton,narrow?0:2);Grid.SetColumnSpan(dateButton,narrow?3:1);Grid.SetColumnSpan(cityBox,narrow?3:1);Grid.SetColumnSpan(cityArrow,narrow?3:1);Grid.SetColumnSpan(placeholder,narrow?3:1);
   dateButton.HorizontalAlignment=narrow?HorizontalAlignment.Left:HorizontalAlignment.Stretch;
   dateButton.HorizontalContentAlignment=narrow?HorizontalAlignment.Left:HorizontalAlignment.Right;}
  /// <summary>
  /// Picks the forecast day whose Date string equals the chosen date as yyyy-MM-dd. A city counts
  /// as failed when its Error is non-empty, so Error and cityFeedback must never be null.
  /// </summary>
  public void ShowWeather(){WeatherDay day=selected==null?null:selected.Days.FirstOrDefault(d=>d.Date==date.ToString("yyyy-MM-dd"));
   bool failed=selected!=null&&selected.Error.Length>0;
   weatherIcon.Visibility=day==null?Visibility.Collapsed:Visibility.Visible;
   if(day!=null)weatherIcon.Content=WidgetIcons.Weather(day.Code,20d);
   // With no city: the feedback text or a prompt. With a city but no day: no-forecast text if any
   // days exist, else the feedback. With a day: a today or other-day label plus the weather label.
   weather.Text=selected==null?(cityFeedback.Length>0?cityFeedback:"选择城市查看天气"):day==null?(selected.Days.Count>0?"暂无该日预报":cityFeedback.Length>0?cityFeedback:"暂无该日预报"):(date.Date==DateTime.Today?"当天预报":"当日预报")+" · "+WeatherPanel.Label(day.Code);
   range.Text=day==null?"":day.Low.ToString("0")+"–"+day.High.ToString("0")+"°";
   // On failure with a day, shows the error and that old data is displayed; otherwise shows the
   // update time when known.
   updated.Text=failed?(day==null?"仍可查看路线":selected.Error+" · 显示上次数据"):selected!=null&&selected.Updated!=DateTime.MinValue?"更新于 "+selected.Updated.ToString("HH:mm"):selected!=null?"天气暂不可用，仍可查看路线":"";
   updated.Visibility=updated.Text.Length>0?Visibility.Visible:Visibility.Collapsed;
   retry.Visibility=selected!=null?Visibility.Visible:Visibility.Collapsed;
   retry.Content=failed?"重试":"刷新天气";
   // Final overrides: a failed city with no days at all, and a date outside a loaded forecast,
   // which prompts for an in-range date and hides retry.
   if(failed&&day==null&&selected.Days.Count==0)weather.Text="天气暂不可用";
   if(selected!=null&&day==null&&selected.Days.Count>0&&!failed){updated.Text="请选择预报范围内的日期";updated.Visibility=Visibility.Visible;retry.Visibility=Visibility.Collapsed;}}
  /// <summary>
  /// Retry delegates to the refresh action supplied by whoever built the scope.
  /// </summary>
  public void OnRetryClick(object o,RoutedEventArgs e){refresh();}
 }
}
}
