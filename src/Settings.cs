namespace NewYearSaver
{
class Settings
{
    /// <summary>
    /// At 0.5 the lanes hold 19 * 28 figures against 10 * 14 at 1.
    /// </summary>
    public float DensityScale = 1f;     // smaller packs more, smaller figures
    public float SceneSeconds = 30f;    // must stay longer than Choreo's blend
}
}
