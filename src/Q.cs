/*
 * Unit quaternions for the figures' turns: Axis builds one from an axis and angle, the product
 * chains turns, and Slerp eases between orientations.
 */
using System;

namespace NewYearSaver
{
// Rotation quaternion; Choreo.Rot turns a vector by it.
struct Q
{
    public float X, Y, Z, W;
    public static readonly Q Id = new Q(0, 0, 0, 1);

    public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public static Q Axis(V3 axis, float angle)
    {
        // Half angles, as a quaternion turns a vector by twice its own angle; normalising lets any
        // non-zero axis length work.
        V3 v = axis.Norm * (float)Math.Sin(angle / 2);
        return new Q(v.X, v.Y, v.Z, (float)Math.Cos(angle / 2));
    }

    // a * b turns by b first, then by a.
    public static Q operator *(Q a, Q b)
    {
        return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                     a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                     a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                     a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    }

    // Spherical interpolation along the shorter arc.
    public static Q Slerp(Q a, Q b, float t)
    {
        float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        // q and -q are the same turn, so a negative dot product flips b and the path takes the
        // shorter arc.
        float sg = d < 0 ? -1f : 1f;
        float th = (float)Math.Acos(Math.Min(d * sg, 1f)), s = (float)Math.Sin(th);
        // When sin θ is near zero the ends almost coincide, and plain linear weights replace the
        // ratio.
        float wa = s < 1e-4f ? 1f - t : (float)Math.Sin((1f - t) * th) / s;
        float wb = (s < 1e-4f ? t : (float)Math.Sin(t * th) / s) * sg;
        return new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
    }
}
}
