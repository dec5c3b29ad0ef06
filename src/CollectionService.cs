/*
 * Holds in-memory plans for gathering entries into a group. A plan is an ordered list of entries,
 * each with a selection flag, and paths are compared without regard to case. A membership stamp
 * pairs a group with an asset id and the time it was added.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Norvetra
{
public class MembershipStamp
{
    public string Group;
    public string AssetId;
    public DateTime Added;
}

public class CollectionChoice
{
    public Entry Entry;
    public string AssetId;
    public bool Selected = true;
}
public class CollectionPlan
{
    public List<CollectionChoice> Choices = new List<CollectionChoice>();
    public bool UnmatchedOnly;
    public string Group;
    /// <summary>
    /// Recomputed on every read from the choices that are still selected, in the order they were
    /// added.
    /// </summary>
    public string[] SelectedPaths { get { return Choices.Where(c=>c.Selected).Select(c=>c.Entry.Path).ToArray(); } }
    public void Add(Entry entry, string assetId = null) {
        // A later entry whose path differs only in case is ignored, and so is its asset id. New
        // choices start out selected.
        if (!Choices.Any(c=>String.Equals(c.Entry.Path, entry.Path, StringComparison.OrdinalIgnoreCase))) Choices.Add(new CollectionChoice{Entry=entry,AssetId=assetId});
    }
    public void Remove(string path) { Choices.RemoveAll(c=>String.Equals(c.Entry.Path, path, StringComparison.OrdinalIgnoreCase)); }
    public void Select(string path, bool value) {
        CollectionChoice choice = Choices.FirstOrDefault(c=>String.Equals(c.Entry.Path, path, StringComparison.OrdinalIgnoreCase));
        if (choice != null) choice.Selected = value;
    }
}
}
