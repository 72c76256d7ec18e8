using System;

namespace NewYearSaver
{
// Stand-in for the OpenGL renderer, which would draw a Mesh per figure and is not rebuilt here.
// Once a second it prints a header and a picture of the frame, each live figure as its kind digit.
class Renderer
{
    const int W = 80, H = 22;
    static readonly string[] SCENES = { "lanes", "bursts", "quilt" };
    readonly Choreo choreo;
    int shown = -1;

    public Renderer(Choreo choreo) { this.choreo = choreo; }

    public void Draw(double t, Pose[] poses, int n, float[] pal, float swoop)
    {
        if ((int)t == shown) return;
        shown = (int)t;
        int scene; float local, blend;
        choreo.Timeline(t, out scene, out local, out blend);
        char[][] rows = new char[H][];
        for (int r = 0; r < H; r++) rows[r] = new string(' ', W).ToCharArray();
        int live = 0;
        for (int i = 0; i < n; i++)
        {
            if (poses[i].S <= 0f) continue;
            live++;
            float k = Choreo.CAM_D / (Choreo.CAM_D - poses[i].P.Z);
            int c = (int)Math.Floor((poses[i].P.X * k / choreo.Aspect + 1f) / 2f * W);
            int r = (int)Math.Floor((1f - poses[i].P.Y * k) / 2f * H);
            if (c >= 0 && c < W && r >= 0 && r < H) rows[r][c] = (char)('0' + choreo.Kind[i]);
        }
        Console.WriteLine(String.Format("{0,5:0.0} s  {1,-6}  blend {2:0.00}  figures {3}  swoop {4:0.00}  background {5:0.000} {6:0.000} {7:0.000}",
                                        t, SCENES[scene], blend, live, swoop, pal[6], pal[7], pal[8]));
        for (int r = 0; r < H; r++) Console.WriteLine(new string(rows[r]));
    }
}
}
