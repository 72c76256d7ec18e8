namespace NewYearSaver
{
// One figure: position, rotation, scale, glow, calm, toot amount and tint (2 * class + weight).
struct Pose
{
    public V3 P;
    public Q R;
    /// <summary>
    /// Tests read the class back as (int)(Tint / 2).
    /// </summary>
    public float S, Glow, Calm, A, Tint;
}
}
