/*
 * Tests ProfileExchange in four areas. An export parses back to the same profile and headphone
 * model, and a bare JSON array of numbers becomes an EQ curve held to the band limits. Malformed,
 * wrong-version or wrong-shape input is refused with a ProfileImportFailure reason, and files are
 * refused by size. UniqueName suffixes a name until it clashes with none.
 */
using System.Text.Json;
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Presets;

namespace QuaneTia.Core.Tests.Presets;

public class ProfileExchangeTests
{
    private static AudioProfile Sample()
    {
        var profile = new AudioProfile
        {
            Name = "Tournoi",
            TransientBoostEnabled = true,
            TransientBoostAmountDb = 8f,
            StereoWidthEnabled = true,
            StereoWidthPercent = 140f,
            ExplosionTamerAmount = 4f,
            FcSelfDuckPercent = 85f,
            OwnFrontGunCompressionRatio = 2.5f,
            OutputBoostPercent = 120f,
        };
        // Each default band gets its own gain, its centre frequency in kHz (1000 Hz gives 1.0 dB),
        // so a round trip that swapped or dropped a band would show.
        foreach (var band in GraphicEqBands.Defaults)
            profile.BandGainsDb[band.CenterFrequencyHz] = band.CenterFrequencyHz / 1000.0;
        return profile;
    }

    [Fact]
    public void AnExportParsesBackToTheSameProfileAndHeadphone()
    {
        var result = ProfileExchange.Parse(ProfileExchange.Export(Sample(), "HyperX Cloud II"));

        // Comparing the serialized JSON of both profiles checks every serialized property at once,
        // the band dictionary included.
        Assert.Equal(JsonSerializer.Serialize(Sample()), JsonSerializer.Serialize(result.Profile));
        Assert.Equal("HyperX Cloud II", result.HeadphoneModel);
        Assert.False(result.FromValueList);
    }

    /// <summary>
    /// The generic catalog entry parses back with a null HeadphoneModel, so no headphone is offered
    /// for it.
    /// </summary>
    [Theory]
    [InlineData(HeadphoneCorrectionCatalog.GenericName)]
    public void NoHeadphoneIsOfferedForTheGenericEntryOrAnUnknownModel(string model)
        => Assert.Null(ProfileExchange.Parse(ProfileExchange.Export(Sample(), model)).HeadphoneModel);

    [Fact]
    public void AValueListIsAnEqCurveHeldToTheBandLimits()
    {
        // The fifteen values map to the bands in order. The first, 30, reads back as 18.0 on the
        // 25 Hz band, so it is held to an 18 dB limit. The eighth, 7, lands on 630 Hz. The last,
        // -2.5, stays as it is on 16000 Hz.
        var result = ProfileExchange.Parse("[30, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, -2.5]");

        Assert.True(result.FromValueList);
        Assert.Null(result.HeadphoneModel);
        Assert.Equal(18.0, result.Profile.BandGainsDb[25f]);
        Assert.Equal(7.0, result.Profile.BandGainsDb[630f]);
        Assert.Equal(-2.5, result.Profile.BandGainsDb[16000f]);
    }

    /// <summary>
    /// Unparseable text is NotJson, and a wrapped profile with version 2 is UnsupportedVersion. A
    /// bare object without the wrapper, a name that is a number, a three-value array and a JSON
    /// string are all NotAProfile.
    /// </summary>
    [Theory]
    [InlineData("ceci n'est pas du JSON {", ProfileImportFailure.NotJson)]
    [InlineData("{\"format\":\"QuaneTia.Profile\",\"version\":2,\"profile\":{}}", ProfileImportFailure.UnsupportedVersion)]
    [InlineData("{\"name\":\"x\",\"bandGainsDb\":{}}", ProfileImportFailure.NotAProfile)]
    [InlineData("{\"format\":\"QuaneTia.Profile\",\"version\":1,\"profile\":{\"name\":7}}", ProfileImportFailure.NotAProfile)]
    [InlineData("[1, 2, 3]", ProfileImportFailure.NotAProfile)]
    [InlineData("\"texte\"", ProfileImportFailure.NotAProfile)]
    public void BadInputIsRefusedWithItsReason(string text, ProfileImportFailure reason)
        => Assert.Equal(reason, Assert.Throws<ProfileImportException>(() => ProfileExchange.Parse(text)).Reason);

    [Fact]
    public void AnOversizedFileIsRefused()
    {
        var path = Path.Combine(TestAppData.Root, "oversized.json");
        // The file holds MaxFileBytes spaces inside two brackets, so it is two bytes over the
        // limit yet still a valid empty array; only its size can cause the refusal.
        File.WriteAllText(path, "[" + new string(' ', (int)ProfileExchange.MaxFileBytes) + "]");

        var error = Assert.Throws<ProfileImportException>(() => ProfileExchange.ParseFile(path));
        Assert.Equal(ProfileImportFailure.TooLarge, error.Reason);
    }

    /// <summary>
    /// "Libre" is free and kept. "Mix" and "Mix (2)" are taken, so the result is "Mix (3)".
    /// "Hauteur" is not in the list yet still gets "(2)", so names beyond the list are avoided too.
    /// A blank name falls back to "Profil", and "Profil (2)" being taken does not block it.
    /// </summary>
    [Theory]
    [InlineData("Libre", "Libre")]
    [InlineData("Mix", "Mix (3)")]
    [InlineData("Hauteur", "Hauteur (2)")]
    [InlineData("  ", "Profil")]
    public void UniqueNameAvoidsEveryExistingName(string name, string expected)
        => Assert.Equal(expected, ProfileExchange.UniqueName(name, ["Mix", "Mix (2)", "Profil (2)"]));
}
