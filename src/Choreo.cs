using System;

namespace NewYearSaver
{
class Choreo
{
    // Crowd choreography: per-slot poses for each scene and the blends between them.
    public const float CAM_D = 3f;
    public const int KINDS = 10;

    static readonly float[] KSIZE = {1.10f, 1f, 0.95f, 0.85f, 1f, 0.75f,
                                     1.25f, 0.85f, 1.05f, 0.80f};
    static readonly float[] KWEIGHT = {0.11f, 0.12f, 0.09f, 0.11f, 0.10f, 0.10f,
                                       0.03f, 0.11f, 0.13f, 0.10f };
    const float TRANS = 4.5f;
    public const float BAR = 2f;
    public float Aspect;
    readonly float dens;
    readonly float sceneLen;

    static Curve fluteShape;

    const float CYC = 19f;           // length of one quilt swoop cycle in seconds

    // ---- persistent per-slot state: two target vectors; the engine interpolates ----
    Pose[] a = new Pose[0];
    Pose[] b = new Pose[0];
    public int[] Kind = new int[0];

    public Choreo(float aspect, Settings st)
    {
        this.Aspect = aspect;
        dens = st.DensityScale;
        sceneLen = st.SceneSeconds;
        BuildCurves();
    }

    // =====================================================================
    //  Utilities
    // =====================================================================
    static float Hash(int i, int salt)
    {
        // This is a deterministic pseudo-random value: the same (i, salt) always gives the same
        // number. Subtracting Floor keeps it in [0,1) even for negative v.
        double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
        return (float)(v - Math.Floor(v));
    }
    static float Smooth(float x)
    {
        x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x);
    }
    static float Sin(double x) { return (float)Math.Sin(x); }
    static float Cos(double x) { return (float)Math.Cos(x); }
    /// <summary>
    /// The result is never negative. For example, Mod(-0.5, 2) is 1.5.
    /// </summary>
    static float Mod(float x, float m) { float v = x % m; return v < 0 ? v + m : v; }

    static float Env(float x)
    {
        // This gives zero before the hit, a 0.04 s attack, then a decay with a 0.22 s time
        // constant.
        return x < 0 ? 0f : (Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.22f));
    }
    public static float Beat(float t)
    {
        float p = Mod(t, BAR);
        // There are two pulses per bar: a full one at 0 s and one at 0.6 strength 1 s later.
        return Env(p) + 0.6f * Env(p - 1f);
    }

    // =====================================================================
    //  Scene selection
    // =====================================================================
    static int PickKind(float h)
    {
        float acc = 0f;
        // KWEIGHT sums to 1 and h is below 1, so the fallback only catches rounding. For example,
        // h 0.25 passes 0.11 and 0.23 and stops at kind 2.
        for (int i = 0; i < KINDS; i++) { acc += KWEIGHT[i]; if (h < acc) return i; }
        return KINDS - 1;
    }
    static bool Pointed(int k) { return k == 0 || k == 4 || k == 8; }   // candle, trumpet, wand: local +Y is the point
    static Q NoseX(int k)      // map local +Y onto +X for pointed kinds
    {
        // Only kinds 0 and 8 are turned by -90 degrees about Z. Every other kind is returned
        // unchanged.
        return (k == 0 || k == 8) ? Q.Axis(new V3(0, 0, 1), -(float)Math.PI / 2) : Q.Id;
    }
    static bool Readable(int k) { return k == 2 || k == 6; } // the dance pair holds still

    void Ensure(int n)
    {
        if (a.Length >= n) return;
        // Capacity at least doubles, and Array.Resize keeps existing poses. New kinds come from
        // Hash, so they are the same however the array grew.
        int nn = Math.Max(n, a.Length * 2);
        Array.Resize(ref a, nn);
        Array.Resize(ref b, nn);
        int old = Kind.Length;
        Array.Resize(ref Kind, nn);
        for (int i = old; i < nn; i++) Kind[i] = PickKind(Hash(i, 1));
        // Positions 0 and 1 are the dance pair.  They keep their kinds across scene
        // switches, so they read as the same performers all evening.
        Kind[0] = 2;
        if (nn > 1) Kind[1] = 6;
    }

    // Returns (sceneIndex, localTime-within-scene, blend 0..1 toward next scene in the last TRANS s).
    public void Timeline(double t, out int scene, out float local, out float blend)
    {
        float len = sceneLen;
        double cycle = t / len;
        // Scenes run 0, 1, 2 and repeat. For example, with SceneSeconds 30, t 70 gives scene 2 and
        // local 10. With SceneSeconds below TRANS the blend would already be above zero at local
        // 0.
        scene = (int)Math.Floor(cycle) % 3;
        local = (float)(t - Math.Floor(cycle) * len);
        // blend is 0 until the last TRANS seconds, then rises smoothly to 1 at the scene boundary.
        blend = (local > len - TRANS) ? Smooth((local - (len - TRANS)) / TRANS) : 0f;
    }

    public float[] Palette(double t)
    {
        int s; float loc, bl;
        Timeline(t, out s, out loc, out bl);
        // glossy black | neon violet | aurora teal
        float[][] pal = {
            new float[]{1.00f,0.72f,0.22f,0.75f,0.82f,1.00f,0.004f,0.007f,0.030f},
            new float[]{1.00f,0.62f,0.15f,1.00f,0.15f,0.60f,0.012f,0.004f,0.030f},
            new float[]{1.00f,0.85f,0.45f,0.10f,0.80f,0.90f,0.003f,0.012f,0.028f}
        };
        float[] r = pal[s], n = pal[(s + 1) % 3];
        float[] o = new float[9];
        // The palette is 9 floats per scene, moved linearly toward the next scene's entry, with
        // scene 2 wrapping to 0.
        for (int i = 0; i < 9; i++) o[i] = r[i] + (n[i] - r[i]) * bl;
        return o;
    }

    static void BuildCurves()
    {
        // The shape is static and built only once, and every instance shares it.
        if (fluteShape != null) return;
        float[] pts = { -0.48f,-0.96f, 0.48f,-0.96f, 0.48f,-0.89f, 0.08f,-0.82f, 0.06f,-0.20f, 0.14f,-0.10f,
                        0.36f, 0.12f, 0.48f, 0.42f, 0.48f, 0.75f, 0.44f, 1.02f, -0.44f,1.02f, -0.48f, 0.75f, -0.48f, 0.42f,
                       -0.36f, 0.12f, -0.14f,-0.10f, -0.06f,-0.20f, -0.08f,-0.82f, -0.48f,-0.89f };
        fluteShape = new Curve(pts, 0.88f, -0.02f); // flat bottom edge
    }

    // Distance from point p to segment ab in the XY plane.
    static float Seg(float px, float py, float ax, float ay, float bx, float by)
    {
        float vx = bx - ax, vy = by - ay;
        // The projection is clamped to 0..1, so the nearest point stays on the segment.
        float t = Math.Max(0f, Math.Min(1f, ((px - ax) * vx + (py - ay) * vy) / (vx * vx + vy * vy)));
        float dx = px - ax - vx * t, dy = py - ay - vy * t;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }
    // Clock glyph in globe-local coords: 1 = ring, hands and hub, 2 = inside the face, 0 = outside.
    static int ClockCell(V3 g)
    {
        float R = (float)Math.Sqrt(g.X * g.X + g.Y * g.Y);
        // This is a union of signed distances: ring radius 0.86, half width 0.12; one hand to (0,
        // 0.62); the other to about (-0.20, 0.37); and a hub of radius 0.13.
        float face = Math.Min(Math.Min(Math.Min(Math.Abs(R - 0.86f) - 0.12f,
                     Seg(g.X, g.Y, 0, 0, 0, 0.62f) - 0.13f),
                     Seg(g.X, g.Y, 0, 0, 0.42f * Sin(-0.5), 0.42f * Cos(-0.5)) - 0.10f),
                     R - 0.13f);
        if (face < 0) return 1;
        if (R < 0.74f) return 2;
        return 0;
    }

    int SceneLanes(bool toB, float t)
    {
        float aspect = Aspect;
        float pitch = 0.26f * dens, dx = 0.33f * dens;
        // With dens 1 and aspect 16/9 this gives 10 lanes times 14 travellers, or 140 slots.
        int lanes = (int)Math.Ceiling(2.3f / pitch) + 1;
        float span = 2f * aspect + 0.9f;
        int tper = (int)Math.Ceiling(span / dx);
        int n = lanes * tper;
        Ensure(n);
        Pose[] dst = toB ? b : a;
        // The beat ripples outward from a slowly wandering cursor.
        V3 curs = new V3(0.65f * aspect * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
        // The phase speeds up and slows down in a slow rhythm; segBr brightens along with it.
        const float om = 0.3926991f;
        // The rate of phase is 1 + 0.8(1 - cos(om t)), which swings between 1 and 2.6 with a 16 s
        // period, since om is pi/8. segBr peaks when the speed does.
        float phase = t + 0.8f * (t - Sin(om * t) / om);
        float segBr = 0.5f - 0.5f * Cos(om * t);
        for (int L = 0; L < lanes; L++)
        {
            float yb = -1.15f + L * pitch;
            float sgn = (L % 2 == 0) ? 1f : -1f;
            float U = (0.10f + 0.05f * Hash(L, 3)) * sgn;           // travel (globe radii/s)
            float dxw = span / tper;
            // Per-lane depth offset.
            float zroll = 0.12f * Sin(L * 2.1) - 0.04f;
            for (int i = 0; i < tper; i++)
            {
                int slot = L * tper + i;
                // Mod wraps each traveller into [-span/2, span/2), so lanes scroll endlessly. Odd
                // lanes move the other way.
                float raw = Mod(i * dxw + phase * U + Hash(L, 5) * span, span) - span / 2f;
                float par = raw * 1.8f + L * 1.3f + t * 0.10f;
                float yn = yb + 0.070f * Sin(par) + 0.025f * Sin(raw * 3.7f - L);
                float slope = 0.126f * Cos(par);
                float breath = Sin(t * 1.1 + slot * 0.9);
                V3 st = new V3(raw, yn + 0.018f * breath, zroll);
                // The beat is delayed by half the distance to the cursor, so it spreads at 2 units
                // per second. Beat takes negative times through Mod.
                float hd = Beat(t - (st - curs).Len * 0.5f);
                st += new V3(0, 0, 0.10f * hd + 0.03f * Sin(t * 0.4 + slot) + 0.06f * segBr);
                int kd = Kind[slot];
                // On lanes moving left, pointed kinds are turned 180 degrees about Y, so they
                // still point the way they travel.
                Q head = Pointed(kd) ? (sgn < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id) * NoseX(kd)
                                     : Q.Axis(new V3(0, 1, 0), sgn * 0.30f + 0.15f * Sin(t * 0.3 + slot * 0.7));
                // Light roll only: walkers never flip onto their shoulders.  Pointed kinds
                // tilt further.
                Q facing = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(slope) * (Pointed(kd) ? 1f : 0.5f)
                                                 + (Pointed(kd) ? 0.35f * sgn : 0f))
                         * Q.Axis(new V3(1, 0, 0), 0.25f * Sin(par) * sgn + 0.08f * Cos(t * 0.37 + slot) - 0.10f * hd)
                         * head;
                dst[slot].P = st;
                dst[slot].R = facing;
                dst[slot].S = 0.105f / dens * (1f + 0.08f * hd) * (0.92f + 0.16f * Hash(slot, 9));
                dst[slot].Glow = 0.9f * hd + 0.5f * segBr;
                dst[slot].Calm = Pointed(kd) ? 0.7f : 0.4f;
            }
        }
        return n;
    }

    int SceneBursts(bool toB, float t)
    {
        float aspect = Aspect;
        // This is 2 dance slots plus 6 bursts of 22 particles each.
        int n = 134;
        Ensure(n);
        Pose[] dst = toB ? b : a;
        float beat = Beat(t);
        // The dance pair stands together near the centre: slot 0 above, slot 1 below.
        dst[0].P = new V3(0f, 0.36f + 0.020f * Sin(t * 0.4), 0.25f);
        dst[0].R = Q.Axis(new V3(0, 1, 0), 0.18f * Sin(t * 0.30)) * Q.Axis(new V3(0, 0, 1), 0.060f * beat * Sin(t * 30.0));
        dst[0].S = 0.34f * (1f + 0.03f * beat);
        dst[0].Glow = beat;
        dst[0].Calm = 1f;
        dst[1].P = new V3(0f, -0.48f + 0.020f * Sin(t * 0.5 + 1), 0.35f);
        dst[1].R = Q.Axis(new V3(0, 1, 0), 0.22f * Sin(t * 0.23)) * Q.Axis(new V3(1, 0, 0), 0.08f * Sin(t * 0.31));
        dst[1].S = 0.30f;
        dst[1].Glow = 0.5f + beat;
        dst[1].Calm = 1f;
        const float BP = 7.2f;                     // burst period in seconds
        for (int burst = 0; burst < 6; burst++)
        {
            float pt = t + burst * BP / 6f;        // six staggered bursts, never synchronized
            int cyc = (int)Math.Floor(pt / BP);
            float lt = pt - cyc * BP;
            float u = lt / BP;
            // The seed changes every cycle, so each burst reappears somewhere new every BP
            // seconds.
            int bs = cyc * 13 + burst * 7;
            V3 center = new V3((Hash(bs, 3) * 2 - 1) * (aspect - 0.35f),
                               -0.25f + 0.85f * Hash(bs, 4), -0.3f + 0.4f * Hash(bs, 5));
            float vel = 0.55f + 0.35f * Hash(bs, 6);
            float grow = 1f - (float)Math.Exp(-lt * 2.2f);
            float dip = 0.035f * lt * lt;
            // env is zero at the start and at the end of each cycle, so the relocation jump
            // happens while the particles have zero size.
            float env = Smooth(lt / 0.25f) * (1f - Smooth((u - 0.72f) / 0.28f));
            float flash = (float)Math.Exp(-lt * 2.5f);
            for (int k = 0; k < 22; k++)
            {
                int slot = 2 + burst * 22 + k;
                float th = (k + 0.5f * Hash(bs, 8)) / 22f * 6.28318f;
                float v = vel * (0.75f + 0.35f * Hash(slot + bs, 9));
                V3 dir = new V3(Cos(th), Sin(th) * 0.9f, 0.35f * Sin(th * 3f + bs));
                dst[slot].P = center + dir * (v * grow) + new V3(0, -dip, 0);
                int kd = Kind[slot];
                V3 vv = dir * (v * 2.2f * (float)Math.Exp(-lt * 2.2f)) + new V3(0, -0.07f * lt, 0);
                // Pointed kinds face along their velocity; the rest tumble.
                if (Pointed(kd)) dst[slot].R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan2(vv.Y, vv.X)) * NoseX(kd);
                else dst[slot].R = Q.Axis(new V3(0, 0, 1), 0.3f * Sin(th + lt)) * Q.Axis(new V3(0, 1, 0), 0.6f * Sin(lt * 0.8 + k));
                dst[slot].S = 0.105f / dens * env * (0.9f + 0.2f * Hash(slot, 9));
                dst[slot].Glow = 2f * flash + 0.5f * Beat(t);
                dst[slot].Calm = Pointed(kd) ? 0.8f : 0.5f;
            }
        }
        return n;
    }

    // =====================================================================
    //  Rotation helpers
    // =====================================================================
    public static V3 Rot(Q q, V3 v)
    {
        V3 u = new V3(q.X, q.Y, q.Z);
        V3 tt = V3.Cross(u, v) * 2f;
        // This is the usual rotation of a vector by a quaternion, and it is only correct for unit
        // q.
        return v + tt * q.W + V3.Cross(u, tt);
    }

    // The ribbon path: a closed 3-D loop that morphs toward the flute outline, gently
    // rocking while it is still a loop and settling as the morph completes.
    static V3 Loop(float th, float morph, float t)
    {
        float s = Sin(th), cv = Cos(th);
        V3 crowd = new V3(1.55f * cv,
                          0.62f * s * (1f + 0.20f * Sin(2f * th + t * 0.6)) + 0.10f * Sin(3f * th - t * 0.8),
                          0.42f * Sin(2f * th) + 0.15f * Cos(3f * th + t * 0.5));
        V3 icon = fluteShape.At(th / (2f * (float)Math.PI));
        V3 shape = new V3(icon.X, icon.Y, 0.12f * Sin(3f * th));
        V3 bead = V3.Lerp(crowd, shape, morph);
        Q q = Q.Axis(new V3(0.3f, 1f, 0.1f), 0.30f * Sin(t * 0.17) * (1f - 0.7f * morph))
            * Q.Axis(new V3(1, 0, 0), 0.20f * Sin(t * 0.13 + 1) * (1f - 0.7f * morph))
            * Q.Axis(new V3(0, 0, 1), 0.06f * Sin(t * 0.15) * morph);
        return Rot(q, bead);
    }
    // Quilt cycle: the cells peel onto the ribbon during 2.5-5.5 s, the ribbon morphs toward the
    // icon 8-10.5 s, and everything relaxes back to the quilt during 13.5-16.5 s.
    static float Morph(float c) { return c < 8f ? 0f : (c < 10.5f ? Smooth((c - 8f) / 2.5f) : 1f); }
    public float SwoopAmount(float lt)
    {
        float q = Mod(lt, CYC);
        if (q < 2.5f) return 0f;
        if (q < 5.5f) return Smooth((q - 2.5f) / 3f);
        if (q < 13.5f) return 1f;
        if (q < 16.5f) return 1f - Smooth((q - 13.5f) / 3f);
        return 0f;                                                        // 16.5-19: off
    }

    int SceneQuilt(bool toB, float t, float lt)
    {
        float aspect = Aspect, halfH = 1.0f;
        float pitch = 0.235f * dens;
        // With dens 1 and aspect 16/9: 16 columns times 9 rows gives 144 slots.
        int cols = (int)Math.Ceiling(2f * aspect / pitch);
        int rows = (int)Math.Ceiling(2f * halfH / pitch);
        int n = cols * rows;
        Ensure(n);
        Pose[] dst = toB ? b : a;
        // This is ceil(n / 3), so s / 3 stays below ribbonN. For example, n 144 gives 48 ribbon
        // points.
        int ribbonN = (n + 2) / 3;
        float c = Mod(lt, CYC);
        float m = Morph(c);
        float rMax = (float)Math.Sqrt(aspect * aspect + halfH * halfH);
        for (int s = 0; s < n; s++)
        {
            int ci = s % cols, ri = s / cols;
            V3 P = new V3((ci - (cols - 1) * 0.5f) * pitch, (ri - (rows - 1) * 0.5f) * pitch, 0f);
            float u = P.Len / rMax;                // inner ranks start first and read as a spreading wave
            int bi = ClockCell(P);
            bool face = bi == 1, fret = bi == 0 && Hash(s, 61) > 0.86f;   // rare amber on the outer ring
            float hd = Beat(t - P.Len * 0.6f);
            float hx = (P.X + aspect) / (2f * aspect);
            float breath = Sin(hx * 6 - t * 1.1 + P.Y * 1.7);              // steady rolling breath — the cloth's part
            float twL = Cos(hx * 6 - t * 1.1 + P.Y * 1.7);
            float fire = fret ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(s, 12) * 40f), 4) : 0f;
            Pose cloth = new Pose();
            cloth.P = P + new V3(0, 0.02f * breath, (face ? 0.12f : 0f) + 0.08f * breath + 0.05f * hd);
            cloth.R = Q.Axis(new V3(0, 1, 0), -0.30f * twL)
                    * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * 0.5 + s));
            cloth.S = 0.105f / dens * (face ? 1.04f + 0.08f * hd : 0.92f + 0.12f * fire);
            cloth.Glow = face ? 0.45f + 0.5f * hd : 0.15f + 0.9f * fire;
            cloth.A = 0f;
            // Cloth tint class by cell: ring and hands 1, inside the face 2, outer cells 3,
            // amber outer cells 4.
            float tint = face ? 1f
                       : (bi == 2 ? 2f
                       : (fret ? 4f : 3f));
            // For example, class 3 encodes as 6.85. The weight must stay below 2 or it would spill
            // into the next class.
            cloth.Tint = 2f * tint + 0.85f;

            // Ribbon: every third cell shares a point on the loop.
            int g = s / 3;
            float th = (float)(g / (float)ribbonN * 2 * Math.PI + t * 0.16f);
            V3 gp = Loop(th, m, t);
            V3 td = Loop(th + 0.01f, m, t) - gp;
            V3 T = td.Norm;
            V3 N1 = V3.Cross(T, new V3(0, 0, 1)).Norm;
            V3 B = V3.Cross(T, N1);
            int strand = s % 3;
            if (strand < 2)                       // two of every three orbit the ribbon tightly
            {
                float o = th * 6f + t * 0.8f + strand * 3.14159f;
                gp = gp + (N1 * Cos(o) + B * Sin(o)) * (0.18f - 0.15f * m);
            }
            Pose rib = new Pose();
            rib.P = new V3(gp.X * 1.05f, gp.Y, gp.Z - 0.15f);
            {
                int kg = Kind[s];
                if (Pointed(kg)) rib.R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan2(T.Y, T.X))
                                       * Q.Axis(new V3(1, 0, 0), 0.4f * Sin(th * 2 + t * 0.4)) * NoseX(kg);
                else rib.R = Q.Axis(new V3(0, 0, 1), -0.20f * (float)Math.Atan2(T.Y, T.X) * (1f - m))
                          * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2 + t * 0.4))
                          * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + s));
            }
            rib.S = (strand < 2 ? 0.12f : 0.105f) * (1f - 0.28f * m) / dens;
            // sparkle travels with the ribbon: a bright spark runs along it
            rib.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4f - t * 1.6 + strand), 4);
            rib.A = rib.Tint = 0f;
            float bl;                              // staggered hold/release envelope
            // The hold starts at 2.5 s, with the outermost cells up to 1.4 s later. By 13.5 s
            // every cell has reached 1, because 13.5 - 2.5 - 1.4 = 9.6 is past 1.6, so the release
            // branch starts at exactly 1. The release ends by 16.5 s, in step with SwoopAmount.
            if (c < 2.5f) bl = 0f;
            else if (c < 13.5f) bl = Smooth((c - 2.5f - 1.4f * u) / 1.6f);
            else bl = 1f - Smooth((c - 13.5f - 1.3f * Hash(s, 13)) / 1.7f);
            // The sin(pi * bl) bulge lifts cells toward the camera mid-swoop and is zero at both
            // ends.
            dst[s].P = V3.Lerp(cloth.P, rib.P, bl) + new V3(0, 0, 0.6f * Sin(Math.PI * bl));
            dst[s].R = Q.Slerp(cloth.R, rib.R, bl);
            dst[s].S = cloth.S + (rib.S - cloth.S) * bl;
            dst[s].Glow = cloth.Glow + (rib.Glow - cloth.Glow) * bl;
            dst[s].Calm = 0.45f;
            dst[s].Tint = TintScale(cloth.Tint, 1f - bl);
        }
        return n;
    }

    // Tint is encoded as 2 * class + weight.  Scales the weight by k (clamped to 0..1) and
    // keeps the class; class 0 is untinted.
    public static float TintScale(float w, float k)
    {
        // For example, w 6.85 and k 0.5 give class 3 and a result of 6 + 0.425 = 6.425. Any w
        // below 2 decodes as class 0 and returns 0.
        float m = (float)Math.Floor(w / 2f);
        return m <= 0 ? 0f : (m * 2f + (w - m * 2f) * Math.Max(0f, Math.Min(1f, k)));
    }

    int Scene(int id, bool toB, float t, float lt)
    {
        Pose[] dst = toB ? b : a;
        // Lanes and bursts never write Tint, so without this they would inherit the quilt's tints.
        for (int z = 0; z < dst.Length; z++) dst[z].Tint = 0f;   // tint is sparse: clear stale values before the scene writes its own
        if (id == 0) return SceneLanes(toB, t);
        if (id == 1) return SceneBursts(toB, t);
        return SceneQuilt(toB, t, lt);
    }

    // =====================================================================
    //  Public entry point. Fills the pose array for time t and returns the number of live
    //  poses (the larger width while blending). swoop = the quilt's current swoop amount.
    // =====================================================================
    public int Evaluate(double time, out Pose[] outp, out float swoop)
    {
        float t = (float)time;
        int si; float loc, bl;
        Timeline(time, out si, out loc, out bl);
        int si1 = (si + 1) % 3;
        // The incoming quilt was driven with q2, which reaches exactly TRANS at the switch, so
        // starting q1 at loc + TRANS keeps the quilt's cycle continuous. For example, with
        // SceneSeconds 30 the quilt is at phase 4.5 both at local 30 of the old scene and at local
        // 0 of its own.
        float q1 = si == 2 ? loc + TRANS : 0f;     // Timeline phase in, for the quilt only
        float q2 = si1 == 2 ? Math.Max(0f, loc - (sceneLen - TRANS)) : 0f;
        int width = Scene(si, false, t, q1);
        // Swoop exists only while the quilt is the outgoing scene, and it fades with the blend.
        swoop = si == 2 ? SwoopAmount(q1) * (1f - bl) : 0f;   // the outgoing quilt (Timeline phase)
        // outp is the internal array itself and the next call overwrites it.
        if (bl <= 0f) { Finish(width, t); outp = a; return width; }   // steady state: scene's own width
        int other = Scene(si1, true, t, q2);
        int w = Math.Max(width, other);
        Ensure(w);
        for (int k = 0; k < w; k++)
        {
            // Slots beyond a scene's width read the other array's pose, and their size is taken as
            // zero, so they grow in from or shrink out to nothing.
            Pose A = k < width ? a[k] : b[k];      // slots beyond a scene's own width read as hidden
            Pose B = k < other ? b[k] : a[k];
            float aS = k < width ? A.S : 0f, bS = k < other ? B.S : 0f;
            // Each slot starts its move up to 0.35 of the blend late, but (1 - 0.35h) / 0.65 is at
            // least 1, so every slot has arrived once bl reaches 1, and bl 0 gives per 0.
            float per = Smooth((bl - 0.35f * Hash(k, 17)) / 0.65f);
            // sin(pi * per) is zero at both ends, so the hop toward the camera and the extra glow
            // leave no trace once the blend settles.
            float arc = (float)Math.Sin(Math.PI * per);
            a[k].P = V3.Lerp(A.P, B.P, per) + new V3(0, 0.15f * arc * arc, 0.55f * arc);
            a[k].R = Q.Slerp(A.R, B.R, per);
            a[k].S = aS + (bS - aS) * per;
            a[k].Glow = A.Glow + (B.Glow - A.Glow) * per + 0.8f * arc * arc;
            a[k].Calm = A.Calm + (B.Calm - A.Calm) * per;
            float t1 = k < width ? A.Tint : 0f, t2 = k < other ? B.Tint : 0f;
            // The tint fades the outgoing weight to zero by the halfway point, then fades the
            // incoming one up, so the class only changes while the weight is zero.
            a[k].Tint = per < 0.5f ? TintScale(t1, 1f - 2f * per) : TintScale(t2, 2f * per - 1f);
        }
        Finish(w, t);
        outp = a;
        return w;
    }

    // Deterministic procedural choreography shared by every scene: each figure sways and spins
    // slowly on its own (non-repeating) path, with rare flourish tosses. Driven entirely by
    // (slot, continuum time) — nothing accumulates across frames, so any blend is truly continuous.
    static Q Spin(int i, float t)
    {
        Q q = Q.Axis(new V3(0, 1, 0), 0.34f * Sin(t * (0.40 + 0.30 * Hash(i, 21)) + i))
            * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
            * Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
        float per = 9f + 8f * Hash(i, 26);
        float u = t / per + Hash(i, 27) * 7f;
        int cyc = (int)Math.Floor(u);
        float p = u - cyc;
        int bs = cyc * 7919 + i * 31;
        float dur = (3f + 1.5f * Hash(bs, 28)) / per;
        // In about 35% of cycles a figure adds one full eased turn. The cosine ease starts and
        // ends at rest, so the turn joins the sway smoothly.
        if (Hash(bs, 29) < 0.35f && p < dur)
        {
            float e = 0.5f - 0.5f * Cos((float)(Math.PI * p / dur));
            q = q * Q.Axis(new V3(0, 1, 0), e * 6.28318f * (Hash(bs, 34) < 0.5f ? -1 : 1));
        }
        return q;
    }

    // Toot: a short periodic pulse per slot, ramping in over 0.25 s and back out over 0.5 s.
    static float Toot(int i, float t)
    {
        float per = 3.5f + 2.5f * Hash(i, 46);
        float u = Mod(t + Hash(i, 47) * per, per);
        if (u > 1.6f) return 0f;
        // The pulse is active for only 1.6 s of a 3.5 to 6 s period.
        return Smooth(u / 0.25f) * Smooth((1.6f - u) / 0.5f);
    }

    void Finish(int n, float t)
    {
        for (int i = 0; i < n; i++)
        {
            int k = Kind[i];
            // Slerp toward identity by calm means calm 1 removes the spin entirely. The floor
            // keeps at least 30% damping.
            float calm = Math.Max(a[i].Calm, 0.3f);   // calm floor
            if (Readable(k)) calm = 1f;               // dance pair stays put
            else if (k == 7 || k == 1) calm = Math.Max(calm, 0.6f);
            Q spin = Readable(k) ? Q.Id : Q.Slerp(Spin(i, t), Q.Id, calm);
            // The spin is multiplied on the right, so it turns each figure about its own axes.
            a[i].R = a[i].R * spin;
            if (k == 5) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * 0.5f + Hash(i, 55) * 6.28f);
            else if (k == 0 || k == 8) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * 0.4f + Hash(i, 54) * 6.28f);
            else if (k == 7) a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.2f * Sin(t * 0.7 + Hash(i, 56) * 6.28));
            // Only kind 4 gets a non-zero A. This overwrites whatever the scene stored.
            a[i].A = k == 4 ? Toot(i, t) : 0f;
        }
    }

    public float KindSize(int k) { return KSIZE[k]; }
}

    // Minimal mesh record: a VAO with its VBO, an index buffer, the vertex count, and the
    // extent used to rescale every mesh to the same globe footprint.
    class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
