/*
 * Event handlers of WeatherRouteScope tie a city box, a candidate list, a date button and an
 * address box to weather lookups and a route map. Two counters guard async work: request for city
 * searches and weatherRequest for weather refreshes. Each awaited result is applied only if its
 * captured counter still matches and the scope is not closed. When serviceDraft exists, edits are
 * copied into it and draftChanged is raised. Redraws go through show.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WF=System.Windows.Forms;

namespace Norvetra {
    public partial class TasksPanel : PanelWindow {
        sealed partial class WeatherRouteScope {
            public void CityTextChanged(object sender,TextChangedEventArgs e){
                // Bumping both counters makes any search or weather refresh still in flight stale,
                // so its late result is dropped; the in-flight marker is cleared with them, so the
                // same city can be refreshed again. Typed text clears the chosen city, but text
                // written by SelectCity keeps it because choosingCity is set then.
                request++;weatherRequest++;refreshingTarget=null;retry.IsEnabled=true;results.Visibility=Visibility.Collapsed;if(!choosingCity)selected=null;cityFeedback="";if(serviceDraft!=null){serviceDraft.City=selected==null?cityBox.Text:selected.Name;draftChanged?.Invoke();}show();
            }
            public bool HasNoCity(){
                return selected==null;
            }
            public void ChooseCity(object sender,RoutedEventArgs e){
                cityBox.Focus();cityBox.SelectAll();
                // The test lookup hook accepts every saved city. When no saved city qualifies,
                // this falls back to searching the typed text instead of showing an empty list.
                if(!panel.App.State.WeatherCities.Any(c=>panel.WeatherLookupForTest!=null||DirectCitySearch.ValidSaved(c))){search();return;}
                results.ItemsSource=panel.App.State.WeatherCities.Where(c=>panel.WeatherLookupForTest!=null||DirectCitySearch.ValidSaved(c)).Select(c=>new RouteCityChoice{Name=c.Name,City=c}).ToList();
                // Clearing the selection lets a click on an already highlighted item still raise
                // SelectionChanged.
                results.SelectedIndex=-1;results.Visibility=Visibility.Visible;
            }
            public void SelectCity(object sender,SelectionChangedEventArgs e){
                if(!(results.SelectedItem is RouteCityChoice choice))return;
                // Resetting the selection on failure allows the same city to be picked again.
                if(!DirectCitySearch.Remember(panel.App,choice.City,out var chosen,false)){cityFeedback="城市选择未保存，请重试";results.SelectedIndex=-1;show();return;}
                // Setting the text runs CityTextChanged, which bumps both counters; the finally
                // clause keeps choosingCity from staying true if that throws.
                selected=chosen;choosingCity=true;try{cityBox.Text=WeatherPanel.ShortName(selected);}finally{choosingCity=false;}
                if(serviceDraft!=null){serviceDraft.City=selected.Name;draftChanged?.Invoke();}
                results.Visibility=Visibility.Collapsed;cityFeedback="";show();refresh();
            }
            public void ChooseDate(object sender,RoutedEventArgs e){
                // A cleared date falls back to today, and the time of day is dropped.
                panel.DraftTimePopup=TimePopup(dateButton,date,d=>{date=d==DateTime.MinValue?DateTime.Today:d.Date;dateButton.Content=dateText()+"  ▾";if(serviceDraft!=null){serviceDraft.Date=date;draftChanged?.Invoke();}show();},null,"查看天气日期");
            }
            public void OpenMap(){
                if(contextValid!=null&&!contextValid())return;
                if(task!=null&&(!panel.App.State.Tasks.Contains(task)||task.Deleted)){mapStatus.Text="任务已移除，请重新打开。";return;}
                // A capture draft is checked by revision the same way PartitionPicker.Confirm
                // does.
                if(task==null&&!independent&&(!panel.captureReviewOpen||panel.captureDraftRevision!=revision)){mapStatus.Text="草稿已改变，请重新打开。";return;}
                var location=address.Text.Trim();if(location.Length==0)return;
                // The last argument tells OpenRouteMap whether a context check was supplied.
                mapStatus.Text=panel.OpenRouteMap(location,selected,contextValid!=null);
            }
            public void AddressChanged(object sender,TextChangedEventArgs e){
                route.IsEnabled=!string.IsNullOrWhiteSpace(address.Text);
                if(serviceDraft!=null){serviceDraft.Location=address.Text;serviceDraft.Initialized=true;draftChanged?.Invoke();}
            }
            public void OnLoaded(object sender,RoutedEventArgs e){
                // Loaded can fire more than once; started limits this to the first time.
                if(started||closed)return;started=true;
                if(selected==null&&!string.IsNullOrWhiteSpace(cityBox.Text)){search();return;}
                // A saved city is refreshed only if it was never updated or its data is older than
                // 90 minutes.
                if(selected!=null&&(selected.Updated==DateTime.MinValue||DateTime.Now-selected.Updated> TimeSpan.FromMinutes(90)))refresh();
            }
            public void HideResults(object sender,RoutedEventArgs e){
                results.Visibility=Visibility.Collapsed;
            }
            public void OnClosed(object sender,EventArgs e){
                // Bumping request drops a pending city search; a pending weather refresh is
                // dropped by its closed check.
                closed=true;request++;results.Visibility=Visibility.Collapsed;
            }
            public async void RefreshWeather(){
                var c=selected;
                // refreshingTarget stops a second refresh of the same city while one is still
                // running.
                if(c==null||refreshingTarget==c)return;
                refreshingTarget=c;
                int r=++weatherRequest;
                weather.Text="正在更新天气…";
                retry.Content="刷新中…";
                retry.Visibility=Visibility.Visible;
                retry.IsEnabled=false;
                try{
                    await panel.RefreshTaskWeather(c);
                    // Results are ignored if the window closed, the city changed or a newer
                    // refresh started.
                    if(closed||selected!=c||r!=weatherRequest)return;
                    cityFeedback="";
                    show();
                    // The weather stays shown even if saving fails; only the status text reports
                    // it.
                    if(!panel.App.TrySaveState(out _)){
                        updated.Text="天气已更新，缓存未保存；可重试。";
                        retry.Visibility=Visibility.Visible;
                    }
                    foreach(var p in panel.App.Panels.OfType<WeatherPanel>())p.Render();
                }catch{
                    if(!closed&&selected==c&&r==weatherRequest){
                        c.Error="更新失败，请重试";
                        cityFeedback="天气暂不可用";
                        show();
                        retry.Visibility=Visibility.Visible;
                        updated.Text="更新失败，仍可查看路线";
                        updated.Visibility=Visibility.Visible;
                    }
                }finally{
                    // Only the latest refresh clears the in-flight marker and restores the button,
                    // labelled "重试" when the city holds an error.
                    if(r==weatherRequest){refreshingTarget=null;if(!closed){retry.IsEnabled=true;retry.Content=selected!=null&&selected.Error.Length>0?"重试":"刷新天气";}}
                }
            }
            public async void SearchCities(){
                var text=cityBox.Text.Trim();
                // Empty text hides candidates without bumping request, so a running search may
                // still fill the list.
                if(text.Length==0){results.Visibility=Visibility.Collapsed;return;}
                int r=++request;
                cityFeedback="正在查找城市…";
                show();
                try{
                    var cities=await panel.FindWeatherCities(text);
                    // The box text must also be unchanged, so results for text that was since
                    // edited are ignored.
                    if(!closed&&r==request&&cityBox.Text.Trim()==text){
                        results.ItemsSource=cities.Select(c=>new RouteCityChoice{Name=c.Name,City=c}).ToList();results.SelectedIndex=-1;results.Visibility=cities.Count>0?Visibility.Visible:Visibility.Collapsed;cityFeedback=cities.Count==0?"未找到城市，请修改名称重试":"点击城市候选完成选择";show();
                    }
                }catch{if(!closed&&r==request){results.Visibility=Visibility.Collapsed;cityFeedback="城市查询失败，修改名称或回车重试";show();}}
            }
        }
    }
}
