/*
 * Tests ProfileStore round trips in a private temp folder. Profiles and settings written by one
 * store are read back by a new store on the same folder, an edited profile's wizard values are
 * seen by the other store, and deleting the profile also clears the settings that point to it.
 */
using GarroTra.Core.Models;
using GarroTra.Core.Services;

namespace GarroTra.Tests;

/// <summary>What the connection dialog and the main window do with remembered profiles.</summary>
public class ProfileStoreTests
{
    [Fact]
    public void RemembersProfileSettingsAndWizardValuesAndDeletes()
    {
        var folder = Directory.CreateTempSubdirectory("garrotra-profiles-").FullName;
        try
        {
            var store = new ProfileStore(folder);
            Assert.Empty(store.LoadProfiles());
            var profile = new RouterProfile { Name = "r1", Host = "127.0.5.1", Port = 8080, CredentialId = "c1" };
            Assert.Equal("http://127.0.5.1:8080", profile.BaseUrl);
            store.Upsert(profile);
            store.SaveSettings(new AppSettings { LastProfileId = profile.Id, AutoConnectLastProfile = true });

            // A fresh store reads what the last one wrote, as the next start of the program does.
            var again = new ProfileStore(folder);
            var stored = Assert.Single(again.LoadProfiles());
            Assert.Equal(("r1", "127.0.5.1", 8080, "c1"), (stored.Name, stored.Host, stored.Port, stored.CredentialId));
            Assert.Equal(profile.Id, again.LoadSettings().LastProfileId);
            Assert.True(again.LoadSettings().AutoConnectLastProfile);

            stored.WizardValues["_lanNewIp"] = "127.0.6.1";
            again.Upsert(stored);
            // The first store returns the edit made through the second one, so LoadProfiles reads
            // the folder on every call instead of keeping its own copy.
            Assert.Equal("127.0.6.1", Assert.Single(store.LoadProfiles()).WizardValues["_lanNewIp"]);

            // Deleting the last-used profile also resets LastProfileId to null and turns
            // auto-connect off in the stored settings.
            store.Delete(profile.Id);
            Assert.Empty(store.LoadProfiles());
            Assert.Null(store.LoadSettings().LastProfileId);
            Assert.False(store.LoadSettings().AutoConnectLastProfile);
        }
        finally { Directory.Delete(folder, true); }
    }
}
