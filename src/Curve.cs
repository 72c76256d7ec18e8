using System;

namespace NewYearSaver
{
// A closed outline in the XY plane, walked by length.
class Curve
{
    readonly V3[] p;
    readonly float[] len;    // length round the outline from the first point to each point, and back to it

    // pts are x,y pairs; every point is scaled, then moved up by dy.
    public Curve(float[] pts, float scale, float dy)
    {
        int n = pts.Length / 2;
        p = new V3[n];
        len = new float[n + 1];
        for (int i = 0; i < n; i++) p[i] = new V3(pts[2 * i] * scale, pts[2 * i + 1] * scale + dy, 0f);
        // len[n] adds the closing side back to point 0, so it is the perimeter; a 3 by 1 rectangle
        // scaled by 2 gives 16.
        for (int i = 0; i < n; i++) len[i + 1] = len[i] + (p[(i + 1) % n] - p[i]).Len;
    }

    // The point at fraction u of the way round, by length; u is taken modulo 1.
    public V3 At(float u)
    {
        // u = -0.25 maps to 0.75 of the perimeter.
        float d = (u - (float)Math.Floor(u)) * len[p.Length];
        int i = 0;
        while (i < p.Length - 1 && len[i + 1] < d) i++;
        return V3.Lerp(p[i], p[(i + 1) % p.Length], (d - len[i]) / (len[i + 1] - len[i]));
    }
}
}
