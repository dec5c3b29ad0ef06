/*
 * Tests for opt-in usage statistics and for the weather helpers that need no WPF. The statistics
 * tests hand UsageStatistics a recording transport, switch it with Configure, wait with
 * WaitForTest, then check what was sent and what stays on disk. The weather tests check home-city
 * choice from State and how ParseCities filters, ranks, deduplicates and names geocoding rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norvetra;
using Xunit;

public class UsageAndWeatherTests
{
    /// <summary>
    /// Fake transport that records every batch it receives and answers with a fixed accept flag, so
    /// a test can make the upload succeed or be refused.
    /// </summary>
    sealed class Transport : IUsageTransport
    {
        readonly bool accept;
        internal readonly List<UsageEvent> Sent = new List<UsageEvent>();
        internal Transport(bool accept) { this.accept = accept; }
        /// <summary>
        /// Batches are added under a lock on the list so calls from another thread do not corrupt
        /// it.
        /// </summary>
        public bool Send(UsageEvent[] events) { lock (Sent) Sent.AddRange(events); return accept; }
    }

    // Usage statistics

    [Fact]
    public void EnabledStatisticsSendOnlyAllowedEventsThroughTheTransport()
    {
        string dir = CommandLineTests.NewFolder("usage");
        var transport = new Transport(true);
        try
        {
            using (var statistics = new UsageStatistics(dir, transport))
            {
                statistics.Configure(true);
                statistics.Track("task_created");
                // An event name outside the allowed set is dropped, so exactly one event reaches
                // the transport.
                statistics.Track("made_up_event");
                Assert.True(statistics.WaitForTest(10000));
                var sent = transport.Sent.Single();
                Assert.Equal("task_created", sent.Event);
                Assert.Equal(UsageStatistics.CurrentVersion, sent.Version);
                // The installation id sent with each event is the text stored in installation.txt,
                // and an accepted batch leaves nothing stored.
                Assert.Equal(File.ReadAllText(Path.Combine(dir, "installation.txt")), sent.Installation);
                Assert.Empty(statistics.ReadBatchForTest());
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void RefusedBatchStaysStoredAndDisablingDropsStoredAndLaterEvents()
    {
        string dir = CommandLineTests.NewFolder("usage");
        var transport = new Transport(false);
        try
        {
            using (var statistics = new UsageStatistics(dir, transport))
            {
                // Tracked before statistics are enabled, app_start is never stored, which is why
                // the batch later holds only tool_opened.
                statistics.Track("app_start");
                statistics.Configure(true);
                statistics.Track("tool_opened");
                Assert.True(statistics.WaitForTest(10000));
                // The transport refused, so tool_opened is still in the stored batch.
                Assert.Equal(new[] { "tool_opened" }, statistics.ReadBatchForTest().Select(e => e.Event));
                statistics.Configure(false);
                statistics.Track("task_created");
                Assert.True(statistics.WaitForTest(10000));
                // Disabling removes every file in the folder, including the stored batch, and the
                // event tracked afterwards is neither stored nor sent.
                Assert.Empty(Directory.GetFiles(dir));
                Assert.All(transport.Sent, e => Assert.Equal("tool_opened", e.Event));
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    // Weather: WeatherPanel (a WPF window) and TaskWeather.Summary (which calls WeatherPanel.Label)
    // cannot load under Mono, so only the WPF-free parts are tested here.

    [Fact]
    public void HomeCityIsTheNamedOneOrElseTheClampedSelection()
    {
        var state = new State();
        Assert.Null(TaskWeather.Home(state));
        WeatherCity first = new WeatherCity { Name = "杭州" }, second = new WeatherCity { Name = "沈阳 · 辽宁" };
        state.WeatherCities.AddRange(new[] { first, second });
        // An index past the end is clamped to the last city, so 7 with two cities picks the
        // second.
        state.WeatherCityIndex = 7;
        Assert.Same(second, TaskWeather.Home(state));
        state.HomeWeatherCity = "杭州";
        Assert.Same(first, TaskWeather.Home(state));
        // A named home city that is no longer in the list gives null rather than falling back to
        // the index.
        state.HomeWeatherCity = "已删除的城市";
        Assert.Null(TaskWeather.Home(state));
    }

    [Fact]
    public void GeocodingReplyKeepsTheNamedCityAndDropsVillagesStationsAndBrokenRows()
    {
        // Only the second row survives: the station, the village, the row without longitude and
        // the row with a text latitude are all dropped.
        var reply = CommandLineTests.Json(@"{""results"":[
            {""name"":""沈阳站"",""admin1"":""辽宁"",""country_code"":""CN"",""country"":""中国"",""feature_code"":""PPLA4"",""population"":0,""latitude"":41.79,""longitude"":123.39},
            {""name"":""沈阳"",""admin1"":""辽宁"",""country_code"":""CN"",""country"":""中国"",""feature_code"":""PPLA"",""population"":8294000,""latitude"":41.79,""longitude"":123.43},
            {""name"":""沈阳"",""admin1"":""河北"",""country_code"":""CN"",""feature_code"":""PPL"",""population"":300,""latitude"":38.1,""longitude"":115.2},
            {""name"":""沈阳"",""admin1"":""吉林"",""country_code"":""CN"",""feature_code"":""PPLA2"",""latitude"":43.1},
            {""name"":""沈阳"",""admin1"":""黑龙江"",""country_code"":""CN"",""feature_code"":""PPLA2"",""latitude"":""north"",""longitude"":126.6}]}");
        var city = DirectCitySearch.ParseCities(reply, "沈阳").Single();
        // Chinese results are named city · province with no country, while CityName keeps the bare
        // name.
        Assert.Equal("沈阳 · 辽宁", city.Name);
        Assert.Equal("沈阳", city.CityName);
        Assert.Equal(41.79, city.Latitude);
        Assert.Equal(123.43, city.Longitude);
        Assert.Equal(8294000, city.Population);
    }

    [Fact]
    public void ForeignCitiesNameTheirCountryRankByKindAndDropSmallOrImpossiblePlaces()
    {
        // The Texas town is dropped though it is larger than the Ontario one, the duplicate row
        // collapses to one, and latitude 95 is out of range.
        var reply = CommandLineTests.Json(@"{""results"":[
            {""name"":""Paris"",""admin1"":""Ontario"",""country_code"":""CA"",""country"":""Canada"",""feature_code"":""PPLA3"",""population"":12000,""latitude"":43.2,""longitude"":-80.38},
            {""name"":""Paris"",""admin1"":""Texas"",""country_code"":""US"",""country"":""United States"",""feature_code"":""PPL"",""population"":24171,""latitude"":33.66,""longitude"":-95.56},
            {""name"":""Paris"",""admin1"":""Île-de-France"",""country_code"":""FR"",""country"":""France"",""feature_code"":""PPLC"",""population"":2138551,""latitude"":48.85,""longitude"":2.35},
            {""name"":""Paris"",""admin1"":""Île-de-France"",""country_code"":""FR"",""country"":""France"",""feature_code"":""PPLC"",""population"":2138551,""latitude"":48.85,""longitude"":2.35},
            {""name"":""Paris"",""admin1"":""Nowhere"",""country_code"":""XX"",""country"":""X"",""feature_code"":""PPLA"",""population"":500000,""latitude"":95,""longitude"":2.35}]}");
        // The capital ranks first by its feature kind, and foreign names end with the country.
        Assert.Equal(new[] { "Paris · Île-de-France · France", "Paris · Ontario · Canada" }, DirectCitySearch.ParseCities(reply, "Paris").Select(c => c.Name));
    }
}
