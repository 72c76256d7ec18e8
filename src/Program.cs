/*
 * Drives the frames: each pass reads seconds since start, has the Choreo fill the poses and swoop,
 * and hands the first n poses with the palette to the renderer, then sleeps 15 ms.
 */
using System.Diagnostics;
using System.Threading;

namespace NewYearSaver
{
class Program
{
    // Runs the screensaver from 0 s until the process is stopped.
    static void Main()
    {
        Choreo choreo = new Choreo(16f / 9f, new Settings());
        Renderer renderer = new Renderer(choreo);
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            double t = clock.Elapsed.TotalSeconds;
            Pose[] poses; float swoop;
            int n = choreo.Evaluate(t, out poses, out swoop);
            renderer.Draw(t, poses, n, choreo.Palette(t), swoop);
            Thread.Sleep(15);
        }
    }
}
}
