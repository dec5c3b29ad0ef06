using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Shell;
using Forms = System.Windows.Forms;
using System.Device.Location;
using System.Security.Cryptography;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Norvetra
{
public class UseRecord { public string AssetId; public int Count; public DateTime Last; }

public class SearchHit
{
    public string Label { get; set; }
    public string Description { get; set; }
    public string Path { get; set; }
    public Todo Task { get; set; }
    /// <summary>
    /// Gives the two-line text a list shows when it displays the hit without a template.
    /// </summary>
    public override string ToString() { return Label + "\n" + Description; }
}
}
