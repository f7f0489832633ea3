using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Tests.Dsp;

public class HeadphoneCorrectionCatalogTests
{
    [Fact]
    public void LegacyModelsServeFromTheEmbeddedCatalogue()
    {
        Assert.Equal(5.4, HeadphoneCorrectionCatalog.GetGainDb("HyperX Cloud II", 4000f));
        Assert.Equal(0, HeadphoneCorrectionCatalog.GetGainDb(HeadphoneCorrectionCatalog.GenericName, 4000f));
        var names = HeadphoneCorrectionCatalog.Names.ToList();
        Assert.Equal(HeadphoneCorrectionCatalog.GenericName, names[0]);
        Assert.Contains("Sennheiser PC38X", names);
        Assert.Equal(31, HeadphoneCatalog.Bands.Count);
    }
}
