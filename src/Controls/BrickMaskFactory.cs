/*
 * Turns a transition progress value into a frozen DrawingBrush whose white rectangles, one per
 * brick, form an opacity mask. Create wraps BuildDrawing's geometry in a brush whose Viewbox and
 * Viewport both equal the given viewport in absolute units, so the rectangles land at their own
 * coordinates without stretching. BuildDrawing staggers each brick by its row and a per-brick
 * Jitter value, then eases its local progress. It maps the resulting coverage to both the brick's
 * size and one of the shared precomputed alpha brushes.
 */
using System.Windows;
using System.Windows.Media;

namespace RadialMenuApp.Controls;

// A brick curtain: the background is replaced row by row. Each brick
// sags and its material is wiped away upward (closing) or downward
// (opening). The revealed part of the wall doubles as the mask of the
// new picture.
public static class BrickMaskFactory
{
    public const int Columns = 8;
    public const int Rows = 10;
    /// <summary>
    /// With 10 rows 0.08 apart plus up to 0.068 of jitter, the last brick starts by 0.788 and, with
    /// the 0.16 span, finishes by 0.948, so every brick settles within progress 0 to 1.
    /// </summary>
    private static readonly double RowBand = 0.08;
    private static readonly double BrickSpan = RowBand * 2;
    private static readonly SolidColorBrush[] AlphaBrushes = CreateAlphaBrushes();

    /// <summary>
    /// One frozen white brush per alpha byte, so each brick indexes a shared brush instead of
    /// allocating one.
    /// </summary>
    private static SolidColorBrush[] CreateAlphaBrushes()
    {
        var brushes = new SolidColorBrush[256];
        for (var i = 0; i < brushes.Length; i++)
        {
            var brush = new SolidColorBrush(Color.FromArgb((byte)i, 255, 255, 255));
            brush.Freeze();
            brushes[i] = brush;
        }
        return brushes;
    }

    public static DrawingBrush Create(Rect area, Rect viewport, double progress, bool assembling)
    {
        return new DrawingBrush(BuildDrawing(area, progress, assembling))
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = viewport,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = viewport,
            Stretch = Stretch.None,
            TileMode = TileMode.None
        };
    }

    private static DrawingGroup BuildDrawing(Rect area, double progress, bool assembling)
    {
        var group = new DrawingGroup();
        var brickWidth = area.Width / Columns;
        var brickHeight = area.Height / Rows;

        for (var row = 0; row < Rows; row++)
        {
            // Odd rows shift left by half a brick and draw columns -1 through Columns, two extra
            // bricks, so the staggered row still reaches both edges of the area.
            var bond = row % 2 == 1;
            var offset = bond ? -brickWidth / 2 : 0d;
            var first = bond ? -1 : 0;
            var last = bond ? Columns : Columns - 1;

            for (var column = first; column <= last; column++)
            {
                var fall = Jitter(row, column);
                // Assembling runs rows bottom-up and closing runs them top-down. Example: closing,
                // row 2, fall 0.5 gives a delay of 0.16 + 0.034 = 0.194; at progress 0.274 local
                // is 0.5, the smoothstep keeps 0.5 and coverage is 0.5.
                var delay = (assembling ? Rows - 1 - row : row) * RowBand + fall * RowBand * 0.85;
                var local = Math.Clamp((progress - delay) / BrickSpan, 0, 1);
                var eased = local * local * (3 - 2 * local);
                var coverage = assembling ? eased : 1 - eased;
                // Nearly transparent bricks are skipped rather than drawn.
                if (coverage <= 0.004) continue;

                var left = area.X + column * brickWidth + offset;
                var top = area.Y + row * brickHeight;
                var inset = (1 - coverage) * Math.Min(brickWidth, brickHeight) * 0.18;
                var height = brickHeight * coverage;

                double stripTop, sideSag;
                if (assembling)
                {
                    stripTop = top + brickHeight - height + (1 - coverage) * brickHeight * 1.1;
                    sideSag = (fall * 2 - 1) * brickWidth * 0.28 * (1 - coverage);
                }
                else
                {
                    stripTop = top + (1 - coverage) * brickHeight * 1.5;
                    sideSag = (fall * 2 - 1) * brickWidth * 0.35 * (1 - coverage);
                }

                // Math.Max keeps the width and height positive when the inset outgrows a shrinking
                // brick.
                var rect = new Rect(
                    left + inset + sideSag,
                    stripTop + inset * 0.5,
                    Math.Max(0.1, brickWidth - inset * 2),
                    Math.Max(0.1, height - inset));
                group.Children.Add(new GeometryDrawing(AlphaBrushes[(int)(Math.Clamp(coverage, 0, 1) * 255)], null, new RectangleGeometry(rect)));
            }
        }

        group.Freeze();
        return group;
    }

    private static double Jitter(int row, int column)
    {
        var hash = row * 73856093 ^ (column + 4) * 19349663;
        // The & 65535 keeps the result non-negative even when the int products wrap, so Jitter
        // returns a repeatable value from 0 to 1 for each row and column.
        return ((hash ^ (hash >> 13)) * 1274126177 >> 8 & 65535) / 65535.0;
    }
}
