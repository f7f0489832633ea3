/*
 * Picks an amount: the given volume scale when shape judging is off or no analyzer is given, 0
 * when the analyzer is uncertain, and otherwise the analyzer's own value.
 */
namespace QuaneTia.Core.Dsp;

public static class EventShapeJudge
{
    public const float DefaultLookaheadMs = 5f;

    public static float FootstepAmount(bool useShapeJudge, EventShapeAnalyzer? analyzer, float volumeScale)
        => !useShapeJudge || analyzer == null ? volumeScale
        : analyzer.Uncertain ? 0f : analyzer.FootstepScore;

    public static float ResidualTameAmount(bool useShapeJudge, EventShapeAnalyzer? analyzer, float volumeTameScale)
        => !useShapeJudge || analyzer == null ? volumeTameScale
        : analyzer.Uncertain ? 0f : analyzer.ResidualTameAmount;
}
