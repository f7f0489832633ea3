using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace QuaneTia.Core.Dsp;

public sealed partial class RestLeveler
{
    /// <summary>
    /// The background gate's event pass, four channels a vector: the same followers, opening and
    /// gain as the scalar loop in ReadCore, operation for operation, so both give the same samples.
    /// The LFE lane keeps its state untouched and is always cut. Needs a channel count that is a
    /// multiple of four.
    /// </summary>
    private void EventPassSimd(float[] t, float[] buffer, int start, int cf,
        float baseAttack, float baseRelease, float eventAttack, float eventRelease,
        float eventOpenAttack, float eventOpenRelease, float backgroundCut)
    {
        int n = _channels;
        var signMask = Vector128.Create(0x7FFFFFFF).AsSingle();
        var tiny = Vector128.Create(1e-15f);
        var floorSlow = Vector128.Create(1e-9f);
        var ratioStart = Vector128.Create(EventRatioStart);
        var ratioSpan = Vector128.Create(EventRatioFull - EventRatioStart);
        var zero = Vector128<float>.Zero;
        var one = Vector128.Create(1f);
        var cut = Vector128.Create(backgroundCut);
        var openShare = Vector128.Create(1f - backgroundCut);
        // Lane 3 of the first vector is the LFE when the layout has one: it keeps its state and
        // takes no part in the room's opening.
        var lfeLane = _hasLfe
            ? Vector128.Create(0, 0, 0, -1).AsSingle()
            : zero;

        for (int f = 0; f < cf; f++)
        {
            var roomOpen = zero;
            int row = f * n;
            for (int c = 0; c < n; c += 4)
            {
                var lfe = c == 0 ? lfeLane : zero;
                var lin = Sse.Add(Sse.And(Load(t, row + c), signMask), tiny);
                var fastOld = Load(_eventFast, c);
                var fast = Follow(fastOld, lin, baseAttack, baseRelease);
                var slowOld = Load(_eventSlow, c);
                var slow = Follow(slowOld, fast, eventAttack, eventRelease);
                var ratio = Sse.Divide(fast, Sse.Max(slow, floorSlow));
                var open = Sse.Min(Sse.Max(Sse.Divide(Sse.Subtract(ratio, ratioStart), ratioSpan), zero), one);
                var eventOpenOld = Load(_eventOpen, c);
                var eventOpen = Follow(eventOpenOld, open, eventOpenAttack, eventOpenRelease);

                // The LFE lane keeps its old state.
                Store(_eventFast, c, Sse41.BlendVariable(fast, fastOld, lfe));
                Store(_eventSlow, c, Sse41.BlendVariable(slow, slowOld, lfe));
                Store(_eventOpen, c, Sse41.BlendVariable(eventOpen, eventOpenOld, lfe));
                roomOpen = Sse.Max(roomOpen, Sse41.BlendVariable(eventOpen, zero, lfe));

                var gain = Sse41.BlendVariable(Sse.Add(cut, Sse.Multiply(openShare, eventOpen)), cut, lfe);
                int at = start + row + c;
                Store(buffer, at, Sse.Multiply(Load(buffer, at), gain));
            }
            LastEventOpen = MathF.Max(MathF.Max(roomOpen.GetElement(0), roomOpen.GetElement(1)),
                MathF.Max(roomOpen.GetElement(2), roomOpen.GetElement(3)));
        }
    }

    private static Vector128<float> Load(float[] a, int i) => Vector128.Create<float>(a.AsSpan(i, 4));

    private static void Store(float[] a, int i, Vector128<float> v) => v.CopyTo(a.AsSpan(i, 4));

    /// <summary>The one-pole follower of the scalar path, lane by lane: attack where the level rises.</summary>
    private static Vector128<float> Follow(Vector128<float> envelope, Vector128<float> level, float attack, float release)
    {
        var rising = Sse.CompareGreaterThan(level, envelope);
        var up = Sse.Add(Sse.Multiply(Vector128.Create(attack), envelope), Sse.Multiply(Vector128.Create(1f - attack), level));
        var down = Sse.Add(Sse.Multiply(Vector128.Create(release), envelope), Sse.Multiply(Vector128.Create(1f - release), level));
        return Sse41.BlendVariable(down, up, rising);
    }
}
