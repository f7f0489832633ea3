/*
 * Exercises ProfileStore in the redirected application-data folder. A second save under the same
 * name replaces the first, and names unfit as file names still round-trip. Seeded and factory
 * presets are told apart, deleted presets come back through the Ensure methods, and an unknown
 * name fails to load.
 */
using System.Text.Json;
using QuaneTia.Core.Presets;

namespace QuaneTia.Core.Tests.Presets;

public class ProfileStoreTests
{
    private static string Json(AudioProfile profile) => JsonSerializer.Serialize(profile);

    /// <summary>
    /// A gain g puts +g at 25 Hz and -g at 4000 Hz, so saves with different gains are
    /// distinguishable when loaded back.
    /// </summary>
    private static AudioProfile Profile(string name, double gain) => new()
    {
        Name = name,
        BandGainsDb = { [25f] = gain, [4000f] = -gain },
        TransientBoostEnabled = true,
        TransientBoostAmountDb = 7.5f,
        StereoWidthPercent = 130f,
        FcSelfDuckPercent = 40f,
        OutputBoostPercent = 150f,
    };

    [Fact]
    public void ASavedProfileIsListedAndLoadsBackAndASecondSaveReplacesIt()
    {
        var store = new ProfileStore();
        store.Save(Profile("Ma partie", 3));
        store.Save(Profile("Ma partie", 5));

        // Exactly one entry carries the name after two saves, and a new store instance loads the
        // later content.
        Assert.Single(store.ListProfileNames(), "Ma partie");
        Assert.Equal(Json(Profile("Ma partie", 5)), Json(new ProfileStore().Load("Ma partie")));
    }

    [Theory]
    [InlineData("Fête: 1/2?")]
    [InlineData("con")]
    [InlineData("50% .")]
    public void NamesThatAreNoValidFileNameStillSaveAndLoad(string name)
    {
        var store = new ProfileStore();
        store.Save(Profile(name, 1));
        Assert.Contains(name, store.ListProfileNames());
        Assert.Equal(name, store.Load(name).Name);
    }

    [Fact]
    public void SeededProfilesAreProtectedAndComeBack()
    {
        // Both presets are seeded, but only "Pas prioritaires" is a factory name, and that check
        // ignores case.
        Assert.True(ProfileStore.IsSeededName("Pas prioritaires"));
        Assert.True(ProfileStore.IsSeededName("Hauteur"));
        Assert.False(ProfileStore.IsSeededName("Ma partie"));
        Assert.True(ProfileStore.IsFactoryName("pas prioritaires"));
        Assert.False(ProfileStore.IsFactoryName("Hauteur"));

        var store = new ProfileStore();
        store.Delete("Pas prioritaires");
        store.Delete("Hauteur");
        Assert.DoesNotContain("Pas prioritaires", store.ListProfileNames());
        // Hauteur stays loadable even before it is written back.
        Assert.Equal("Hauteur", store.Load("Hauteur").Name);

        // EnsureDefaultProfiles restores "Pas prioritaires" and EnsureHeightProfile restores
        // "Hauteur" after deletion.
        store.EnsureDefaultProfiles();
        store.EnsureHeightProfile();
        Assert.Contains("Pas prioritaires", store.ListProfileNames());
        Assert.Contains("Hauteur", store.ListProfileNames());
    }

    [Fact]
    public void TheFactoryPresetIsResetButAUserSavedHauteurIsKept()
    {
        var store = new ProfileStore();
        store.EnsureDefaultProfiles();
        var factory = Json(store.Load("Pas prioritaires"));
        store.Save(Profile("Pas prioritaires", 9));
        store.Save(Profile("Hauteur", 9));

        // The footsteps-priority reset rewrites the factory preset over a user save, while
        // EnsureHeightProfile leaves an existing user-saved "Hauteur" alone.
        store.EnsureFootstepsPriorityProfile();
        store.EnsureHeightProfile();

        Assert.Equal(factory, Json(store.Load("Pas prioritaires")));
        Assert.Equal(Json(Profile("Hauteur", 9)), Json(store.Load("Hauteur")));
    }

    [Fact]
    public void AnUnknownNameDoesNotLoad()
        => Assert.Throws<FileNotFoundException>(() => new ProfileStore().Load("Jamais enregistré"));
}
