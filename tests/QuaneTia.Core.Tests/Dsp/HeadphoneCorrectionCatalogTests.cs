/*
 * Checks that the catalogue's names start with its generic entry and include a known model, and
 * that HeadphoneCatalog holds 31 bands.
 */
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Tests.Dsp;

public class HeadphoneCorrectionCatalogTests
{
    [Fact]
    public void LegacyModelsServeFromTheEmbeddedCatalogue()
    {
        var names = HeadphoneCorrectionCatalog.Names.ToList();
        Assert.Equal(HeadphoneCorrectionCatalog.GenericName, names[0]);
        Assert.Contains("Sennheiser PC38X", names);
        Assert.Equal(31, HeadphoneCatalog.Bands.Count);
    }
}
