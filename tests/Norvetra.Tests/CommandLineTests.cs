/*
 * Tests the command-line modes through Launcher.Main, and PackageDeployment's install and removal.
 * Each test works in a fresh temp folder from NewFolder and deletes it in a finally block. Profile
 * builds a settings file whose vault already holds collected files, Run calls Main and puts
 * Console.Out back, and Items reads the JSON report. CleanupModeTests sits in a non-parallel
 * collection because it changes a process-wide environment variable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norvetra;
using Xunit;

public class CommandLineTests
{
    internal static string NewFolder(string tag)
    {
        // The "N" Guid format gives 32 hex digits without dashes, so names are unique across tests
        // and runs. The tag only helps tell the folders apart.
        string path = Path.Combine(Path.GetTempPath(), "nv-" + tag + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// JavaScriptSerializer returns JSON objects as Dictionary&lt;string, object&gt; and arrays as
    /// object[]. The cast fails if the top level is not an object.
    /// </summary>
    internal static Dictionary<string, object> Json(string text) { return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text); }

    internal static int Run(params string[] args)
    {
        // Console.Out is saved and restored even when Main throws, so a redirection made inside
        // Main cannot leak into later tests.
        TextWriter output = Console.Out;
        try { return Launcher.Main(args); }
        finally { Console.SetOut(output); }
    }

    // A profile as the program keeps one: settings written with Model.Write, a local vault, and
    // each named desktop file collected into the vault by the storage engine.
    static string Profile(string root, params string[] files)
    {
        string profile = Path.Combine(root, "settings.xml"), desk = Path.Combine(root, "old-desktop");
        Directory.CreateDirectory(desk);
        var state = new State { Vault = Path.Combine(root, "vault") };
        Model.Write(profile, state);
        // The save callback writes the profile after each journal change. The move callback does
        // nothing here.
        var engine = new StorageEngine(state, () => Model.Write(profile, state), (before, after) => { });
        foreach (string name in files)
        {
            string path = Path.Combine(desk, name);
            File.WriteAllText(path, "content of " + name);
            // Setup fails here if a collection does not finish, so later failures point at the
            // mode under test.
            Assert.Equal("stored", engine.Collect(path).Stage);
        }
        return profile;
    }

    static List<Dictionary<string, object>> Items(string report)
    {
        // The report's "items" array comes back as object[]; Cast turns it into a list of
        // dictionaries, one per returned item.
        return ((IEnumerable)Json(File.ReadAllText(report))["items"]).Cast<Dictionary<string, object>>().ToList();
    }

    // --return-to-desktop

    [Fact]
    public void ReturnToDesktopPutsTheStoredFileBackAndReportsIt()
    {
        string root = NewFolder("return");
        try
        {
            string profile = Profile(root, "note.txt"), desktop = NewFolder("desk"), report = Path.Combine(root, "report.json");
            try
            {
                // The arguments are profile, desktop folder and report path. Exit code 0 means
                // every item went back.
                Assert.Equal(0, Run("--return-to-desktop", profile, desktop, report));
                string back = Path.Combine(desktop, "note.txt");
                Assert.Equal("content of note.txt", File.ReadAllText(back));
                var item = Items(report).Single();
                Assert.Equal("restored", item["status"]);
                Assert.Equal(back, item["target"]);
                State saved = Model.Read(profile);
                Assert.Equal("desktop", saved.Assets.Single().Stage);
                Assert.Equal(back, saved.Assets.Single().Current);
                // After a return, the saved profile has both Automatic and LiveCollect switched
                // off.
                Assert.False(saved.Automatic || saved.LiveCollect);
                // Exactly one backup of the profile is written beside it before the return.
                Assert.Single(Directory.GetFiles(root, "settings.xml.before-return-*.xml"));
            }
            finally { Directory.Delete(desktop, true); }
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ReturnToDesktopKeepsGoingPastAFailedItemNeverOverwritesAndExitsWithOne()
    {
        string root = NewFolder("return");
        try
        {
            string profile = Profile(root, "a.txt", "gone.txt"), desktop = NewFolder("desk"), report = Path.Combine(root, "report.json");
            try
            {
                // A different file with the same name on the desktop forces a name collision for
                // a.txt.
                File.WriteAllText(Path.Combine(desktop, "a.txt"), "other");
                // Deleting the vault copy of gone.txt makes its return fail.
                File.Delete(Model.Read(profile).Assets.Single(a => a.Original.EndsWith("gone.txt")).Current);
                // Exit code 1 reports the failure, yet a.txt is still processed after the failed
                // item.
                Assert.Equal(1, Run("--return-to-desktop", profile, desktop, report));
                Assert.Equal("other", File.ReadAllText(Path.Combine(desktop, "a.txt")));
                // The collision is solved by adding a counter: a.txt comes back as "a (1).txt",
                // and the existing file is untouched.
                Assert.Equal("content of a.txt", File.ReadAllText(Path.Combine(desktop, "a (1).txt")));
                var items = Items(report);
                // Matching on the separator plus the name finds the item for exactly a.txt, not
                // any name that merely ends in "a.txt".
                var returned = items.Single(i => ((string)i["source"]).EndsWith(Path.DirectorySeparatorChar + "a.txt"));
                Assert.Equal("restored", returned["status"]);
                Assert.Equal(Path.Combine(desktop, "a (1).txt"), returned["target"]);
                var failed = items.Single(i => ((string)i["source"]).EndsWith("gone.txt"));
                Assert.Equal("failed", failed["status"]);
                Assert.False(string.IsNullOrEmpty((string)failed["reason"]));
            }
            finally { Directory.Delete(desktop, true); }
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ReturnToDesktopRefusesAMissingDesktopBeforeTouchingTheProfile()
    {
        string root = NewFolder("return");
        try
        {
            string profile = Profile(root, "note.txt"), report = Path.Combine(root, "report.json");
            // A missing desktop surfaces as an IOException out of Main, not as an exit code.
            Assert.Throws<IOException>(() => Run("--return-to-desktop", profile, Path.Combine(root, "no-desktop"), report));
            // None of the mode's effects occur: no report, no profile backup, and the asset is
            // still stored.
            Assert.False(File.Exists(report));
            Assert.Empty(Directory.GetFiles(root, "*.before-return-*"));
            Assert.Equal("stored", Model.Read(profile).Assets.Single().Stage);
        }
        finally { Directory.Delete(root, true); }
    }

    // --cleanup: the install root is the fixed DefaultRoot, so Install and RemoveOwnedFiles run on
    // a temporary root, and the mode itself is run on a folder outside DefaultRoot.

    internal static string Source(string root)
    {
        // A minimal package: the assembly that holds Launcher, copied as Norvetra.exe, plus a
        // README.
        string source = Path.Combine(root, "source");
        Directory.CreateDirectory(source);
        File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(source, "Norvetra.exe"));
        File.WriteAllText(Path.Combine(source, "README.md"), "readme");
        return source;
    }

    [Fact]
    public void RemovingAnInstalledVersionDeletesUnchangedFilesAndKeepsAnEditedOne()
    {
        string root = NewFolder("install");
        try
        {
            string installRoot = Path.Combine(root, "programs");
            // Install returns the version folder, and current.txt in the install root holds that
            // folder's path.
            string folder = PackageDeployment.Install(Source(root), installRoot);
            Assert.Equal(folder, File.ReadAllText(Path.Combine(installRoot, "current.txt")));
            string readme = Path.Combine(folder, "README.md");
            File.WriteAllText(readme, "edited");
            // RemoveOwnedFiles returns the files it kept because they differ from what was
            // installed; here that is only the edited README.
            Assert.Equal(new[] { readme }, PackageDeployment.RemoveOwnedFiles(folder, installRoot));
            Assert.False(File.Exists(Path.Combine(folder, "Norvetra.exe")));
            Assert.Equal("edited", File.ReadAllText(readme));
            // The manifest stays while owned files remain, which lets a later run finish the
            // removal.
            Assert.True(File.Exists(Path.Combine(folder, "install-manifest.xml")));
            // Once the edit is undone a later run removes the rest and the folder.
            File.WriteAllText(readme, "readme");
            Assert.Empty(PackageDeployment.RemoveOwnedFiles(folder, installRoot));
            Assert.False(Directory.Exists(folder));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ValidateFolderRefusesFoldersOutsideTheRootTheRootItselfAndForeignManifests()
    {
        string root = NewFolder("install");
        try
        {
            string installRoot = Path.Combine(root, "programs");
            string folder = PackageDeployment.Install(Source(root), installRoot);
            // A folder that is not under the given root is refused.
            Assert.Throws<IOException>(() => PackageDeployment.ValidateFolder(folder, Path.Combine(root, "elsewhere")));
            // The install root itself is refused as a version folder.
            Assert.Throws<IOException>(() => PackageDeployment.ValidateFolder(installRoot, installRoot));
            string manifest = Path.Combine(folder, "install-manifest.xml");
            // Renaming a manifest entry to a file the install did not place makes the manifest
            // disagree with the folder.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("<Name>README.md</Name>", "<Name>other.dll</Name>"));
            Assert.Throws<IOException>(() => PackageDeployment.RemoveOwnedFiles(folder, installRoot));
            // The refusal comes before any deletion, so the program file is still there.
            Assert.True(File.Exists(Path.Combine(folder, "Norvetra.exe")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void InstallNeverOverwritesAVersionFolderWithOtherContent()
    {
        string root = NewFolder("install");
        try
        {
            string installRoot = Path.Combine(root, "programs"), source = Source(root);
            string folder = PackageDeployment.Install(source, installRoot);
            File.WriteAllText(Path.Combine(folder, "README.md"), "edited");
            // A second install of the same source throws because the existing version folder now
            // holds different content.
            Assert.Throws<IOException>(() => PackageDeployment.Install(source, installRoot));
            Assert.Equal("edited", File.ReadAllText(Path.Combine(folder, "README.md")));
            // A failed install leaves no stage-* folder behind in the install root.
            Assert.Empty(Directory.GetDirectories(installRoot, "stage-*"));
            // The install root cannot also serve as the source.
            Assert.Throws<IOException>(() => PackageDeployment.Install(installRoot, installRoot));
        }
        finally { Directory.Delete(root, true); }
    }
}

// Sets XDG_DATA_HOME (where Mono finds LocalApplicationData) for one call, so it runs alone.
[CollectionDefinition("t-cli process environment", DisableParallelization = true)]
public class ProcessEnvironmentCollection { }

[Collection("t-cli process environment")]
public class CleanupModeTests
{
    [Fact]
    public void CleanupModeRefusesAFolderOutsideTheInstallRootAndRecordsWhy()
    {
        // Reading DefaultRoot first fixes it at the real location before XDG_DATA_HOME changes.
        Assert.NotNull(PackageDeployment.DefaultRoot);
        // A whole installed version, so only its place outside the install root refuses it.
        string root = CommandLineTests.NewFolder("cleanup");
        // The version is installed under root/programs, not under DefaultRoot, so cleanup mode
        // must refuse it.
        string folder = PackageDeployment.Install(CommandLineTests.Source(root), Path.Combine(root, "programs"));
        string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        try
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // This checks that the redirection took effect, so the result file lands inside the
            // temp root.
            Assert.StartsWith(root, local);
            Assert.Equal(1, CommandLineTests.Run("--cleanup", folder, int.MaxValue.ToString()));
            // The count of 3 is Norvetra.exe, README.md and install-manifest.xml; nothing was
            // deleted.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
            // The refusal is recorded in uninstall-result.txt under the Norvetra folder in local
            // application data.
            Assert.Contains("程序清理未完成", File.ReadAllText(Path.Combine(local, "Norvetra", "uninstall-result.txt")));
        }
        finally
        {
            // The variable is restored before the root is deleted, so later tests see the real
            // location again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(root, true);
        }
    }
}
