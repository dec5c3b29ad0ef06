/*
 * Holds the mutable state of one drag of PanelWindow objects. This covers progress flags, optional
 * snap coordinates, and dictionaries keyed by window that record each window's earlier rectangle,
 * group name and placement.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Norvetra
{
internal class PanelDragSession
{
    public PanelWindow Anchor;
    public bool WholeGroup;
    public bool Started;
    public bool Free;
    public bool Detached;
    public string FormerGroup;
    public System.Windows.Rect Area;
    public double? SnapX;
    public double? SnapY;
    public double DetachedOffsetY;
    public Dictionary<PanelWindow, System.Windows.Rect> Before = new Dictionary<PanelWindow, System.Windows.Rect>();
    public Dictionary<PanelWindow, string> Groups = new Dictionary<PanelWindow, string>();
    public Dictionary<PanelWindow, Placement> Placements = new Dictionary<PanelWindow, Placement>();
}
}
