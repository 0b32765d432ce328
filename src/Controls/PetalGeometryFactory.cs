/*
 * Builds frozen outlines of annular sectors from a centre, inner and outer radii, an angular range
 * in radians and a gap. Create rejects degenerate input and returns a plain ring for an almost
 * full sweep. It then sends "Tiles" and "Rounded" to BuildRounded and every other shape string to
 * BuildSharp. Both builders inset each side edge by half the gap as an arc at each radius and
 * trace the outline with a StreamGeometry, using Polar for every point.
 */
using System.Windows;
using System.Windows.Media;

namespace RadialMenuApp.Controls;

/// <summary>
/// Builds the separated-petal outlines. "Sharp" is the classic radial wedge;
/// "Rounded" keeps the same cell intact but softens the outer corners
/// with curved joins, which reads less angular.
/// </summary>
public static class PetalGeometryFactory
{
    /// <summary>Roundness was tuned at this outer radius; corners scale with it so a
    /// tiny preview petal does not get blobby oversized corners.</summary>
    public const double ReferenceOuterRadius = 158d;

    public static Geometry Create(string shape, Point center, double innerRadius, double outerRadius,
        double gap, double angle0, double angle1)
    {
        // Empty for a non-positive radius or a band 0.5 pixels thick or less.
        if (outerRadius <= 0 || innerRadius <= 0 || outerRadius - innerRadius <= 0.5)
            return Geometry.Empty;

        double sweep = angle1 - angle0;
        if (sweep <= 0.0008) return Geometry.Empty;

        // A sweep within 0.0008 rad of a full turn cannot be drawn as one arc, so it becomes the
        // outer disc minus the inner disc and the gap is ignored.
        if (sweep >= System.Math.PI * 2 - 0.0008)
        {
            var full = new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(center, outerRadius, outerRadius),
                new EllipseGeometry(center, innerRadius, innerRadius));
            full.Freeze();
            return full;
        }

        // Example: an outer radius of 79 gives scale 0.5, so Rounded corners are 5.5 pixels.
        double scale = outerRadius / ReferenceOuterRadius;

        switch (shape)
        {
            case "Tiles":
            {
                // Nested rounded tiles with a fixed inset; the inner ring does
                // not track the centre gap.
                double tileInner = innerRadius + 7 * scale;
                // Tiles ignores the caller's gap and passes 9·scale as both gap and corner radius.
                double tileOuter = outerRadius - 4 * scale;
                if (tileOuter - tileInner <= 0.5) return Geometry.Empty;
                return BuildRounded(center, tileInner, tileOuter, angle0, angle1, 9 * scale, 9 * scale, roundInner: true);
            }
            case "Rounded":
                return BuildRounded(center, innerRadius, outerRadius, angle0, angle1, gap, 11 * scale, roundInner: false);
            default:
                return BuildSharp(center, innerRadius, outerRadius, angle0, angle1, gap);
        }
    }

    private static Geometry BuildSharp(Point center, double inner, double outer, double angle0, double angle1, double gap)
    {
        // Inset angle gap/(2r) is an arc length of gap/2 at that radius, capped at 35% of the
        // sweep per side. Gap 4 at radius 158 gives about 0.0127 rad, but at radius 40 it gives
        // 0.05 rad, so the inner edge loses more angle.
        double maxEdgeInset = (angle1 - angle0) * 0.35;
        double outerInset = System.Math.Min(gap / (2 * outer), maxEdgeInset);
        double innerInset = System.Math.Min(gap / (2 * inner), maxEdgeInset);

        double outerAngle0 = angle0 + outerInset;
        double outerAngle1 = angle1 - outerInset;
        double innerAngle0 = angle0 + innerInset;
        double innerAngle1 = angle1 - innerInset;

        if (outerAngle1 <= outerAngle0 || innerAngle1 <= innerAngle0) return Geometry.Empty;

        Point outer0 = Polar(center, outer, outerAngle0);
        Point outer1 = Polar(center, outer, outerAngle1);
        Point inner0 = Polar(center, inner, innerAngle0);
        Point inner1 = Polar(center, inner, innerAngle1);
        // ArcTo needs the large-arc flag once the outer span exceeds π radians.
        bool isLargeArc = outerAngle1 - outerAngle0 > System.Math.PI;

        var streamGeometry = new StreamGeometry();
        using (var context = streamGeometry.Open())
        {
            // Traces inner start, out along the first edge, clockwise around the outer arc
            // (increasing angle with y down), in along the second edge, then counterclockwise
            // along the inner arc back to the start.
            context.BeginFigure(inner0, isFilled: true, isClosed: true);
            context.LineTo(outer0, isStroked: true, isSmoothJoin: false);
            context.ArcTo(outer1, new Size(outer, outer), 0, isLargeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            context.LineTo(inner1, isStroked: true, isSmoothJoin: false);
            context.ArcTo(inner0, new Size(inner, inner), 0, isLargeArc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
        }
        streamGeometry.Freeze();
        return streamGeometry;
    }

    private static Geometry BuildRounded(Point center, double inner, double outer, double angle0, double angle1,
        double gap, double cornerRadius, bool roundInner)
    {
        double maxEdgeInset = (angle1 - angle0) * 0.35;

        double a0 = angle0 + System.Math.Min(gap / (2 * outer), maxEdgeInset);
        double a1 = angle1 - System.Math.Min(gap / (2 * outer), maxEdgeInset);
        double i0 = angle0 + System.Math.Min(gap / (2 * inner), maxEdgeInset);
        double i1 = angle1 - System.Math.Min(gap / (2 * inner), maxEdgeInset);
        if (a1 <= a0 || i1 <= i0) return Geometry.Empty;

        // The corner is limited to band/2.2 so the two radial corner cuts never meet, and each
        // corner's angular share is limited to a third of its arc: band 30 keeps a corner of 11,
        // while band 20 cuts it to about 9.1.
        double corner = System.Math.Min(cornerRadius, (outer - inner) / 2.2);
        double dAng = System.Math.Min(corner / outer, (a1 - a0) / 3);
        double dAngInner = System.Math.Min(corner / inner, (i1 - i0) / 3);

        // With roundInner, side edges stop one corner radius above the inner ring to leave room
        // for the inner curves.
        Point innerStart = Polar(center, roundInner ? inner + corner : inner, i0);
        Point edgeCorner0 = Polar(center, outer - corner, a0);
        Point corner0 = Polar(center, outer, a0);
        Point arcStart = Polar(center, outer, a0 + dAng);
        Point arcEnd = Polar(center, outer, a1 - dAng);
        Point corner1 = Polar(center, outer, a1);
        Point edgeCorner1 = Polar(center, outer - corner, a1);
        Point innerEnd = Polar(center, roundInner ? inner + corner : inner, i1);

        bool isLargeArc = a1 - dAng - (a0 + dAng) > System.Math.PI;

        var streamGeometry = new StreamGeometry();
        using (var context = streamGeometry.Open())
        {
            context.BeginFigure(innerStart, isFilled: true, isClosed: true);
            context.LineTo(edgeCorner0, isStroked: true, isSmoothJoin: false);
            // A quadratic curve with its control point at the would-be sharp corner replaces that
            // corner with a smooth bend from edge to arc.
            context.QuadraticBezierTo(corner0, arcStart, isStroked: true, isSmoothJoin: false);
            context.ArcTo(arcEnd, new Size(outer, outer), 0, isLargeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            context.QuadraticBezierTo(corner1, edgeCorner1, isStroked: true, isSmoothJoin: false);
            context.LineTo(innerEnd, isStroked: true, isSmoothJoin: false);

            // Rounds the inner corners the same way, running in reverse back to the start point.
            if (roundInner)
            {
                Point innerCorner1 = Polar(center, inner, i1);
                Point innerCorner0 = Polar(center, inner, i0);
                Point innerArcEnd = Polar(center, inner, i0 + dAngInner);
                Point innerArcStart = Polar(center, inner, i1 - dAngInner);
                context.QuadraticBezierTo(innerCorner1, innerArcStart, isStroked: true, isSmoothJoin: false);
                context.ArcTo(innerArcEnd, new Size(inner, inner), 0, isLargeArc: i1 - dAngInner - (i0 + dAngInner) > System.Math.PI, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
                context.QuadraticBezierTo(innerCorner0, innerStart, isStroked: true, isSmoothJoin: false);
            }
            else
            {
                context.ArcTo(innerStart, new Size(inner, inner), 0, isLargeArc: i1 - i0 > System.Math.PI, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
            }
        }
        streamGeometry.Freeze();
        return streamGeometry;
    }

    /// <summary>
    /// Angle in radians from +x; positive angles run downward on screen because y points down.
    /// </summary>
    private static Point Polar(Point center, double radius, double angle)
        => new(center.X + radius * System.Math.Cos(angle), center.Y + radius * System.Math.Sin(angle));
}
