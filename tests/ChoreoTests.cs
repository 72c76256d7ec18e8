/*
 * xUnit checks of the scene timeline, each scene's figure count and layout, the palette blend,
 * which kind may toot, and the rotation and curve helpers. Each test builds its own Choreo through
 * Make, so no state carries between tests.
 */
using System;
using Xunit;

namespace NewYearSaver
{
public class ChoreoTests
{
    // With the default 30 s scenes: lanes 0-30 s, bursts 30-60 s, quilt 60-90 s, each blending
    // into the next over its last 4.5 s; the quilt's 19 s cycle is 4.5 s ahead of its scene.
    static Choreo Make(float density)
    {
        Settings st = new Settings();
        st.DensityScale = density;
        return new Choreo(16f / 9f, st);
    }

    static Pose[] Frame(Choreo c, double t, out int n, out float swoop)
    {
        Pose[] p;
        n = c.Evaluate(t, out p, out swoop);
        return (Pose[])p.Clone();
    }

    static void Near(V3 want, V3 got)
    {
        Assert.True((want - got).Len < 1e-4f, "want " + want.X + "," + want.Y + "," + want.Z + " got " + got.X + "," + got.Y + "," + got.Z);
    }

    [Fact]
    public void TimelineWalksTheScenesAndBlendsAtTheEnd()
    {
        Choreo c = Make(1f);
        int s; float loc, bl;
        int[] want = { 0, 1, 2, 0 };
        for (int i = 0; i < 4; i++)
        {
            // Times 10, 40, 70 and 100 s sit 10 s into each scene; 100 s wraps back to lanes, so
            // the scenes repeat every 90 s.
            c.Timeline(i * 30 + 10, out s, out loc, out bl);
            Assert.Equal(want[i], s);
            Assert.Equal(10f, loc, 3);
            Assert.Equal(0f, bl);
        }
        // The blend starts at 30 - 4.5 = 25.5 s, so 25.4 s is unblended and 27.75 s, halfway
        // through, gives 0.5.
        c.Timeline(25.4, out s, out loc, out bl);
        Assert.Equal(0f, bl);
        c.Timeline(27.75, out s, out loc, out bl);
        Assert.Equal(0.5f, bl, 3);
        c.Timeline(29.99, out s, out loc, out bl);
        Assert.True(bl > 0.99f);
    }

    [Fact]
    public void LanesFillTheScreenAndWalk()
    {
        int n, dense; float sw;
        Choreo c = Make(1f);
        Pose[] p1 = Frame(c, 1, out n, out sw);
        Pose[] p2 = Frame(c, 2, out n, out sw);
        Assert.Equal(10 * 14, n);   // ceil(2.3 / 0.26) + 1 lanes of ceil((2 * 16/9 + 0.9) / 0.33) walkers
        Assert.True(Math.Abs(p2[5].P.X - p1[5].P.X) > 0.05f);
        // 19 * 28 matches the formula above with both spacings halved: ceil(2.3 / 0.13) + 1 = 19
        // and ceil(4.456 / 0.165) = 28.
        Frame(Make(0.5f), 1, out dense, out sw);
        Assert.Equal(19 * 28, dense);
    }

    [Fact]
    public void BurstsSurroundTheDancePair()
    {
        int n; float sw;
        Choreo c = Make(1f);
        Frame(c, 10, out n, out sw);
        Pose[] p = Frame(c, 40, out n, out sw);
        Assert.Equal(134, n);
        // The first two figures are the pair, of kinds 2 and 6, near the centre with figure 0
        // above figure 1.
        Assert.Equal(2, c.Kind[0]);
        Assert.Equal(6, c.Kind[1]);
        for (int i = 0; i < 2; i++) Assert.True(Math.Abs(p[i].P.X) < 0.3f && Math.Abs(p[i].P.Y) < 0.6f);
        Assert.True(p[0].P.Y > p[1].P.Y);
    }

    [Fact]
    public void QuiltShowsTheClockThenSwoopsOntoTheFlute()
    {
        float[] flute = { -0.48f,-0.96f, 0.48f,-0.96f, 0.48f,-0.89f, 0.08f,-0.82f, 0.06f,-0.20f, 0.14f,-0.10f,
                          0.36f, 0.12f, 0.48f, 0.42f, 0.48f, 0.75f, 0.44f, 1.02f, -0.44f,1.02f, -0.48f, 0.75f, -0.48f, 0.42f,
                         -0.36f, 0.12f, -0.14f,-0.10f, -0.06f,-0.20f, -0.08f,-0.82f, -0.48f,-0.89f };
        Curve outline = new Curve(flute, 0.88f, -0.02f);
        int n; float sw;
        Choreo c = Make(1f);
        Pose[] p = Frame(c, 67.5, out n, out sw);           // 12 s into the cycle: the ribbon holds the icon
        Assert.Equal(16 * 9, n);
        Assert.Equal(1f, sw);
        for (int s = 2; s < n; s += 3)
        {
            float d = 9f;
            // Each checked slot, its x first divided by 1.05, must lie within 0.07 of one of 1000
            // outline samples.
            for (int k = 0; k < 1000; k++) d = Math.Min(d, (outline.At(k / 1000f) - new V3(p[s].P.X / 1.05f, p[s].P.Y, 0f)).Len);
            Assert.True(d < 0.07f, "slot " + s + " is " + d + " off the flute");
        }
        p = Frame(c, 75, out n, out sw);                    // 0.5 s into the next cycle: the grid
        Assert.Equal(0f, sw);
        // Slot s sits in column s % 16 at x = (column - 7.5) * 0.235, spanning -1.76 to 1.76.
        for (int s = 0; s < n; s++) Assert.Equal(((s % 16) - 7.5f) * 0.235f, p[s].P.X, 3);
        // The integer part of Tint / 2 is the class, as Pose packs it as 2 * class + weight.
        Assert.Equal(1, (int)(p[4 * 16 + 7].Tint / 2));      // the hub of the clock
        Assert.Equal(2, (int)(p[4 * 16 + 5].Tint / 2));      // inside the face
        Assert.True((int)(p[0].Tint / 2) >= 3);             // a corner, outside it
        Frame(c, 60.5, out n, out sw);
        // 60.5 s is 5 s into the quilt cycle, part way through the swoop, so the value lies
        // strictly between 0 and 1.
        Assert.Equal(c.SwoopAmount(5f), sw, 5);
        Assert.True(sw > 0f && sw < 1f);
    }

    [Fact]
    public void BlendReturnsTheWiderScene()
    {
        int n; float sw;
        Choreo c = Make(1f);
        Frame(c, 58, out n, out sw);
        Assert.Equal(144, n);                               // bursts 134 into quilt 144
        Frame(c, 88, out n, out sw);
        Assert.Equal(144, n);                               // quilt 144 into lanes 140
    }

    [Fact]
    public void PaletteBlendsIntoTheNextScene()
    {
        Choreo c = Make(1f);
        // Entry 3 is 0.75 in lanes and 1.00 in bursts, so halfway through the blend gives 0.875;
        // 0.425 at 87.75 s implies 0.1 in the quilt.
        Assert.Equal(0.75f, c.Palette(0)[3]);
        Assert.Equal(0.030f, c.Palette(0)[8]);
        Assert.Equal(1.00f, c.Palette(30)[3]);
        Assert.Equal(0.875f, c.Palette(27.75)[3], 3);
        Assert.Equal(0.425f, c.Palette(87.75)[3], 3);       // quilt back into lanes
    }

    [Fact]
    public void OnlyTrumpetsToot()
    {
        int n; float sw;
        Choreo c = Make(1f);
        bool tooted = false;
        // Samples the first 7 s of lanes every 0.2 s: any figure with a toot amount must be kind
        // 4, and at least one must toot.
        for (double t = 0; t < 7; t += 0.2)
        {
            Pose[] p = Frame(c, t, out n, out sw);
            for (int i = 0; i < n; i++)
            {
                if (p[i].A > 0f) Assert.Equal(4, c.Kind[i]);
                tooted |= p[i].A > 0f;
            }
        }
        Assert.True(tooted);
    }

    [Fact]
    public void RotationsCompose()
    {
        V3 x = new V3(1, 0, 0), y = new V3(0, 1, 0), z = new V3(0, 0, 1);
        float h = (float)Math.PI / 2, c = (float)Math.Sqrt(0.5);
        Near(y, Choreo.Rot(Q.Axis(z, h), x));
        Q a = Q.Axis(new V3(1, 2, 3), 0.7f), b = Q.Axis(new V3(-2, 1, 0.5f), 1.1f);
        V3 v = new V3(0.3f, -1, 2);
        Near(Choreo.Rot(a, Choreo.Rot(b, v)), Choreo.Rot(a * b, v));    // the right factor turns first
        // Halfway from the identity to a quarter turn is an eighth turn, taking x to (c, c, 0).
        Near(new V3(c, c, 0), Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(z, h), 0.5f), x));
        // A 270° turn has negative w, so its dot product with the identity is negative and Slerp
        // goes -45° rather than 135°.
        Near(new V3(c, -c, 0), Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(z, 3 * h), 0.5f), x));   // the shorter arc
        Near(x, Choreo.Rot(Q.Slerp(Q.Id, Q.Id, 0.3f), x));
    }

    [Fact]
    public void CurveWalksByLengthAndWraps()
    {
        // Scaled and moved, the rectangle spans 6 by 2 from y = -1, perimeter 16: u 0.25 is 4
        // along the bottom, 0.4375 is 7, and 0.9375 is 15, one down the left side.
        Curve r = new Curve(new float[] { 0, 0, 3, 0, 3, 1, 0, 1 }, 2f, -1f);   // perimeter 8 before scaling
        Near(new V3(4, -1, 0), r.At(0.25f));
        Near(new V3(6, 0, 0), r.At(0.4375f));
        Near(new V3(0, 0, 0), r.At(0.9375f));
        Near(r.At(0.25f), r.At(1.25f));
        Near(r.At(0.75f), r.At(-0.25f));
    }
}
}
