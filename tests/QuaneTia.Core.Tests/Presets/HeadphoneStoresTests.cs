/*
 * Checks that the headphone choice and the dismissed-prompt memory persist: each value is written
 * through one instance and read through a new one, so it can only come from storage.
 */
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Presets;

namespace QuaneTia.Core.Tests.Presets;

public class HeadphoneStoresTests
{
    [Fact]
    public void TheHeadphoneChoiceSurvivesANewInstance()
    {
        // Before anything is saved, Load returns the catalog's generic entry.
        Assert.Equal(HeadphoneCorrectionCatalog.GenericName, new HeadphoneChoiceStore().Load());

        new HeadphoneChoiceStore().Save("Logitech G433");

        Assert.Equal("Logitech G433", new HeadphoneChoiceStore().Load());
    }

    [Fact]
    public void ADismissedPromptSurvivesANewInstance()
    {
        var memory = new HeadphonePromptMemory();
        Assert.False(memory.IsDismissed("Razer Kraken V3"));

        memory.Dismiss("Razer Kraken V3");

        var next = new HeadphonePromptMemory();
        Assert.True(next.IsDismissed("Razer Kraken V3"));
        // Dismissal matches the exact key, so a name with the "non-mesure:" prefix stays
        // undismissed.
        Assert.False(next.IsDismissed("non-mesure:Razer Kraken V3"));
    }
}
