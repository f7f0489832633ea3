/*
 * Supplies the default layout of fifteen graphic EQ bands, their first values running from 25 to
 * 16000 Hz. Every entry passes the same remaining four arguments, so the defaults differ only in
 * frequency, and all callers share this one read-only list.
 */
namespace QuaneTia.Core.Dsp;

public static class GraphicEqBands
{
    /// <summary>
    /// The default graphic EQ bands, from 25Hz to 16kHz.
    /// </summary>
    public static readonly IReadOnlyList<GraphicEqBand> Defaults =
    [
        new(25f,   2f, -18.0, +18.0, 0.0),
        new(40f,   2f, -18.0, +18.0, 0.0),
        new(63f,   2f, -18.0, +18.0, 0.0),
        new(100f,  2f, -18.0, +18.0, 0.0),
        new(160f,  2f, -18.0, +18.0, 0.0),
        new(250f,  2f, -18.0, +18.0, 0.0),
        new(400f,  2f, -18.0, +18.0, 0.0),
        new(630f,  2f, -18.0, +18.0, 0.0),
        new(1000f, 2f, -18.0, +18.0, 0.0),
        new(1600f, 2f, -18.0, +18.0, 0.0),
        new(2500f, 2f, -18.0, +18.0, 0.0),
        new(4000f, 2f, -18.0, +18.0, 0.0),
        new(6300f, 2f, -18.0, +18.0, 0.0),
        new(10000f,2f, -18.0, +18.0, 0.0),
        new(16000f,2f, -18.0, +18.0, 0.0),
    ];
}
