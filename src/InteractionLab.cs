/*
 * Declares a record of one diagnostic action, holding its UTC text, result and count. Also
 * declares the STA entry point, which returns InteractionLab.Run's result as the exit code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Norvetra
{
public class DiagnosticEvent
{
    public string UTC;
    public string Action;
    public string Result;
    public int Count;
}
public static class LabEntry
{
    [STAThread]
    public static int Main() { return Norvetra.InteractionLab.Run(); }
}
}
