/*
 * Private data shapes for the window: one record groups the menu's colors, stroke and glow
 * settings, another bundles a petal segment's canvases, shape, transforms, angles, index and dust
 * color, and plain int structs mirror Win32 point, rectangle and monitor-info layouts.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using RadialMenuApp.Controls;

namespace RadialMenuApp;

public partial class MainWindow : Window
{
    private sealed record MenuVisualStyle(
        string PetalFillFrom,
        string PetalFillTo,
        string PetalStroke,
        double PetalStrokeThickness,
        string CenterOuter,
        string CenterFill,
        string CenterHoverFill,
        string LabelBrush,
        string[] HoverFills,
        string GlowColor,
        double GlowRadius,
        double GlowOpacity
    );

    private sealed record SegmentVisual(
        Canvas Group,
        Canvas Visual,
        Canvas Content,
        PetalShape Shape,
        ScaleTransform Scale,
        TranslateTransform Translate,
        double MidAngle,
        double StartAngle,
        double EndAngle,
        int Index,
        Color DustColor
    );

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct MonitorInfo
    {
        /// <summary>
        /// Win32 requires cbSize to hold this structure's byte size before it is passed to
        /// GetMonitorInfo.
        /// </summary>
        public int cbSize;
        public NativeRect rcMonitor;
        /// <summary>
        /// In MONITORINFO, rcWork is the monitor rectangle minus areas reserved by taskbars or
        /// docked toolbars.
        /// </summary>
        public NativeRect rcWork;
        public int dwFlags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

}
