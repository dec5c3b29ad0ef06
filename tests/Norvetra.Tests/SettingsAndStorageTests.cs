/*
 * Tests the settings model and the storage engine. Each test instance gets its own temp root with
 * a profile path and a State whose vault lies inside it, and Dispose deletes the root. Model.Write
 * and Read must round-trip every saved type, and ReadRecoverable must fall back to the backup when
 * the main file is torn. StorageEngine takes the state, a save callback that persists the journal
 * and a move callback. The tests swap the save callback to simulate a full disk or a crash, then
 * check that files and records stay consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norvetra;
using Xunit;

// CloudBoundary's test switches are process-wide, so classes that set them share this collection.
[Collection("CloudBoundary")]
public class SettingsAndStorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "nv-store-" + Guid.NewGuid().ToString("N"));
    readonly string profile;
    readonly State state;

    public SettingsAndStorageTests()
    {
        Directory.CreateDirectory(root);
        profile = Path.Combine(root, "settings.xml");
        state = new State { Vault = Path.Combine(root, "vault") };
    }

    public void Dispose() { Directory.Delete(root, true); }

    string DesktopFile(string name, string content)
    {
        string path = Path.Combine(root, "desktop", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The parameterless anonymous method converts to any delegate type, so it serves as the
    /// two-argument move callback.
    /// </summary>
    StorageEngine Engine() { return new StorageEngine(state, () => Model.Write(profile, state), delegate { }); }

    [Fact]
    public void StateWithEverySavedTypeSurvivesWriteAndRead()
    {
        // The due value has a time of day, so the round trip must keep the time, not only the
        // date.
        var due = new DateTime(2026, 10, 8, 22, 30, 0);
        state.Tasks.Add(new Todo { Text = "睡觉", Due = due, Repeat = "daily", Done = true, AssetIds = { "a1" } });
        state.Layout.Add(new Placement { Key = "files-0", X = 12.5, W = 300, PinnedFiles = { @"C:\x.txt" } });
        state.Assignments.Add(new Assignment { Path = @"C:\x.txt", Group = "工作文档" });
        state.GroupLabels.Add(new GroupLabel { Key = "g", Name = "客户" });
        state.AiShortcuts.Add(new AiShortcut { Name = "AI", Url = "https://example.invalid/" });
        state.LayoutPresets.Add(new LayoutPreset { Name = "晚上", Panels = { new Placement { Key = "clock", H = 80 } } });
        state.ToolDrafts.Add(new ToolDraft { Key = "map|t1", Location = "机场", Date = due });
        state.WeatherCities.Add(new WeatherCity { Name = "杭州", Latitude = 30.25, UV = 4.5, Days = { new WeatherDay { Date = "2026-10-08", RainProbability = null } } });
        state.Assets.Add(new Asset { Original = @"C:\a.txt", Current = @"D:\v\a.txt", Stage = "stored", ReferenceOnly = true });
        state.PlanDetails.Add(new PlanDetail { Id = "t1", Budget = new TaskBudget { Expression = "3 × 45", Result = 135m, Unit = "元" } });
        state.Themes.Add(new Theme { Name = "项目", Keywords = "项目" });
        state.KnownMemberships.Add(new MembershipStamp { Group = "g", AssetId = "a1", Added = due });
        state.Uses.Add(new UseRecord { AssetId = "a1", Count = 3, Last = due });
        state.DesktopIconPositions.Add(new DesktopIconPosition { X = 4, Key = "k" });
        state.FileMode = "in-place"; state.HomeWeatherCity = "杭州";

        Model.Write(profile, state);
        State read = Model.Read(profile);

        Assert.Equal(due, read.Tasks.Single().Due);
        Assert.Equal(new[] { "睡觉", "daily", "a1" }, new[] { read.Tasks[0].Text, read.Tasks[0].Repeat, read.Tasks[0].AssetIds.Single() });
        Assert.True(read.Tasks[0].Done);
        Assert.Equal(12.5, read.Layout.Single().X);
        // FoldX is never set, and it must come back as NaN rather than 0.
        Assert.True(double.IsNaN(read.Layout[0].FoldX));
        Assert.Equal(@"C:\x.txt", read.Layout[0].PinnedFiles.Single());
        Assert.Equal("工作文档", read.Assignments.Single().Group);
        Assert.Equal("客户", read.GroupLabels.Single().Name);
        Assert.Equal("https://example.invalid/", read.AiShortcuts.Single().Url);
        Assert.Equal(80, read.LayoutPresets.Single().Panels.Single().H);
        Assert.Equal(due, read.ToolDrafts.Single().Date);
        Assert.Equal(4.5, read.WeatherCities.Single().UV);
        // A null nullable value must stay null after reading, not turn into 0.
        Assert.Null(read.WeatherCities[0].Days.Single().RainProbability);
        Assert.True(read.Assets.Single().ReferenceOnly);
        Assert.Equal(135m, read.PlanDetails.Single().Budget.Result);
        Assert.Equal("项目", read.Themes.Single().Keywords);
        Assert.Equal(due, read.KnownMemberships.Single().Added);
        Assert.Equal(3, read.Uses.Single().Count);
        Assert.Equal(4, read.DesktopIconPositions.Single().X);
        Assert.Equal("in-place|杭州", read.FileMode + "|" + read.HomeWeatherCity);
    }

    [Fact]
    public void ReadRecoverableFallsBackToTheBackupWhenTheMainFileIsTorn()
    {
        // Two writes are needed so that a backup holding "first" exists when "second" is written.
        Model.Write(profile, new State { City = "first" });
        Model.Write(profile, new State { City = "second" });
        bool recovered;
        Assert.Equal("second", Model.ReadRecoverable(profile, out recovered).City);
        Assert.False(recovered);

        // The main file is cut off in the middle of an element, so it is not valid XML.
        File.WriteAllText(profile, "<?xml version=\"1.0\"?><State><City>tor");
        State state = Model.ReadRecoverable(profile, out recovered);

        Assert.True(recovered);
        Assert.Equal("first", state.City);
        // After recovery the main file itself holds "first" again.
        Assert.Equal("first", Model.Read(profile).City);
        // The torn file is kept aside as settings.xml.corrupt-*.
        Assert.Single(Directory.GetFiles(root, "settings.xml.corrupt-*"));
    }

    [Fact]
    public void CollectMovesAFileIntoTheVaultAndRestorePutsItBack()
    {
        string file = DesktopFile("项目资料.txt", "original-data");
        var engine = Engine();

        Asset asset = engine.Collect(file);
        Assert.False(File.Exists(file));
        // Within reports whether the new path lies inside the vault.
        Assert.True(StorageEngine.Within(asset.Current, state.Vault));
        Assert.Equal("original-data", File.ReadAllText(asset.Current));
        Assert.Equal("stored", Model.Read(profile).Assets.Single().Stage);

        // Restore returns the path the file went back to, which is its original desktop path.
        Assert.Equal(file, engine.Restore(asset));
        Assert.Equal("original-data", File.ReadAllText(file));
        Assert.Equal("desktop", asset.Stage);
        Assert.Equal(file, Model.Read(profile).Assets.Single().Current);
    }

    [Fact]
    public void CollectIsRefusedUnderARunningSyncRootAndLeavesNoRecord()
    {
        string file = DesktopFile("云端.txt", "keep");
        // TestRoots marks the desktop folder as a sync root, and the override reports that sync is
        // running. The finally resets both because they are process-wide.
        CloudBoundary.TestRoots(new[] { Path.GetDirectoryName(file) });
        CloudBoundary.SyncRunningOverride = () => true;
        try { Assert.Throws<IOException>(() => Engine().Collect(file)); }
        finally { CloudBoundary.SyncRunningOverride = null; CloudBoundary.TestRoots(null); }

        Assert.Equal("keep", File.ReadAllText(file));
        Assert.Empty(state.Assets);
        // Not even the vault's files folder is created.
        Assert.False(Directory.Exists(Path.Combine(state.Vault, "files")));
    }

    [Fact]
    public void CollectMovesNothingWhenTheJournalCannotBeSaved()
    {
        string file = DesktopFile("记录失败.txt", "unchanged");
        // The save callback always throws, as if the disk were full.
        var engine = new StorageEngine(state, () => { throw new IOException("disk full"); }, delegate { });

        // The exception propagates; the file stays on the desktop and no asset is added.
        Assert.Throws<IOException>(() => engine.Collect(file));
        Assert.Equal("unchanged", File.ReadAllText(file));
        Assert.Empty(state.Assets);
    }

    [Fact]
    public void RecoverFinishesACollectionInterruptedAfterTheMove()
    {
        string file = DesktopFile("中断.txt", "recover-me");
        int saves = 0;
        // The journal is saved before the move; every later save fails, as if the process died.
        var engine = new StorageEngine(state, () => { if (saves++ > 0) throw new IOException("crash"); Model.Write(profile, state); }, delegate { });
        Assert.Throws<IOException>(() => engine.Collect(file));

        State reloaded = Model.Read(profile);
        Asset journal = reloaded.Assets.Single();
        // The reloaded journal shows the collection unfinished, with the planned vault path in
        // PendingTarget.
        Assert.Equal("collecting", journal.Stage);
        string target = journal.PendingTarget;
        var moves = new List<string>();
        // The move callback logs each move as "from>to" so the test can check what recovery moved.
        var recovery = new StorageEngine(reloaded, () => Model.Write(profile, reloaded), (from, to) => moves.Add(from + ">" + to));

        // Recover returns nothing for this interrupted collection and completes the journal entry
        // in the same call.
        Assert.Empty(recovery.Recover());
        Assert.Equal("stored", journal.Stage);
        Assert.Equal(target, journal.Current);
        Assert.Null(journal.PendingTarget);
        // Exactly one move is logged, from the desktop path to the pending target.
        Assert.Equal(file + ">" + target, moves.Single());
        Assert.Equal("recover-me", File.ReadAllText(target));
        Assert.Equal("stored", Model.Read(profile).Assets.Single().Stage);
    }

    [Fact]
    public void InPlaceModeLinksTheFileWithoutMovingIt()
    {
        string file = DesktopFile("原位.txt", "stay");
        // In-place mode records the file without moving it.
        state.FileMode = "in-place";
        var engine = Engine();

        Asset asset = engine.Collect(file);
        Assert.Equal("stored", asset.Stage);
        Assert.True(asset.ReferenceOnly);
        Assert.Equal(file, asset.Current);
        Assert.Equal("stay", File.ReadAllText(file));
        // The vault is never created.
        Assert.False(Directory.Exists(state.Vault));

        Assert.Equal(file, engine.Restore(asset));
        Assert.Equal("desktop", Model.Read(profile).Assets.Single().Stage);
        Assert.True(File.Exists(file));
    }
}
