/*
 * Validates colour strings and normalises them to #RRGGBB, and computes the contrast ratio between
 * two colours from their relative luminance.
 */
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace Norvetra
{
public static class Appearance
{
    public const string DefaultColor = "#28372E";
    /// <summary>
    /// Converts an 8-bit sRGB channel to linear light using the sRGB curve, which is a straight
    /// line below 0.04045.
    /// </summary>
    static double Linear(byte value) { double channel = value / 255.0; return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4); }
    public static double Contrast(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        double first = 0.2126 * Linear(a.R) + 0.7152 * Linear(a.G) + 0.0722 * Linear(a.B);
        double second = 0.2126 * Linear(b.R) + 0.7152 * Linear(b.G) + 0.0722 * Linear(b.B);
        // The ratio runs from 1 for equal luminance up to 21 for black against white: (1 + 0.05) /
        // (0 + 0.05).
        return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
    }
    // Keep persistence independent of UI brush objects.
    public static bool TryColor(string value, out string normalized)
    {
        // Null is treated as empty. "28372e" becomes "#28372E" and " #abcdef " becomes "#ABCDEF",
        // while three-digit or alpha forms fail and leave the uppercased text in normalized.
        normalized = (value ?? "").Trim().ToUpperInvariant();
        if (Regex.IsMatch(normalized, "^[0-9A-F]{6}$")) normalized = "#" + normalized;
        return Regex.IsMatch(normalized, "^#[0-9A-F]{6}$");
    }
    public static string Normalize(string value) { string normalized; return TryColor(value, out normalized) ? normalized : DefaultColor; }
}
}
