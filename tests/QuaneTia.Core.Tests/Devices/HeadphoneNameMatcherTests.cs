using QuaneTia.Core.Devices;

namespace QuaneTia.Core.Tests.Devices;

public class HeadphoneNameMatcherTests
{
    private static readonly HeadphoneNameMatcher Matcher = HeadphoneNameMatcher.Default;

    [Theory]
    // The most specific model wins over a shorter one it contains.
    [InlineData("Headset Earphone (Razer BlackShark V2 Pro)", "Razer BlackShark V2 Pro")]
    // Windows names often leave the brand out and add words around the model.
    [InlineData("Speakers (2- G935 Gaming Headset)", "Logitech G935")]
    // "+" is a word of its own, so "Arctis 7+" is not "Arctis 7 (2019)".
    [InlineData("Headphones (Arctis 7+ Wireless)", "SteelSeries Arctis 7+")]
    public void AFriendlyNameHoldingAKnownModelFindsIt(string deviceName, string model)
    {
        Assert.Equal(model, Matcher.FindMatch(deviceName));
        Assert.Null(Matcher.FindUnmeasured(deviceName));
    }

    [Theory]
    [InlineData("Speakers (Realtek(R) Audio)")]
    // A model number is never cut: "G93" names neither "G930" nor "G935".
    [InlineData("Headphones (G93)")]
    // A known series without its brand is not enough for the unmeasured prompt.
    [InlineData("Headphones (Cloud Nimbus)")]
    public void AnUnrelatedNameFindsNothing(string deviceName)
    {
        Assert.Null(Matcher.FindMatch(deviceName));
        Assert.Null(Matcher.FindUnmeasured(deviceName));
    }

    [Theory]
    [InlineData("Headphones (HyperX Cloud Nimbus)", "HyperX Cloud Nimbus")]
    [InlineData("Speakers (2- Logitech G999 Gaming Headset)", "Logitech G999 Gaming Headset")]
    public void AKnownSeriesWithoutAMeasuredModelIsFoundByFindUnmeasuredOnly(string deviceName, string shown)
    {
        Assert.Null(Matcher.FindMatch(deviceName));
        Assert.Equal(shown, Matcher.FindUnmeasured(deviceName));
    }
}
