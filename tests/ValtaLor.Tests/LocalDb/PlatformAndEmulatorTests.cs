/*
 * Resolves platform names through their alternate names and checks the emulator definitions linked
 * to platforms. All of it uses the shipped platform and emulator rows plus the Windows platform
 * added by TestDb. Unknown names come back as an empty string or a null emulator, never as an
 * exception. GetLikelyPlatformName tries stricter passes before looser ones and returns its input
 * when none match.
 */
using Unbroken.ValtaLor.LocalDb;

namespace ValtaLor.Tests.LocalDb;

public class PlatformAndEmulatorTests
{
    public PlatformAndEmulatorTests() => TestDb.Open();

    [Fact]
    public async Task PlatformNamesResolveThroughAlternateNames()
    {
        // Surrounding spaces and case are ignored, and the alias "nes" resolves to the canonical
        // name.
        Assert.Equal("Nintendo Entertainment System", await GamesDb.GetValidPlatformNameAsync(" nes "));
        Assert.Equal("Nintendo GameCube", await GamesDb.GetValidPlatformNameAsync("nintendo gamecube"));
        // An unknown platform gives an empty string, not null.
        Assert.Equal(string.Empty, await GamesDb.GetValidPlatformNameAsync("Atari Jaguar"));
        Assert.True(await GamesDb.PlatformsMatchAsync("SNES", "Super Nintendo Entertainment System"));
        Assert.False(await GamesDb.PlatformsMatchAsync("SNES", "Nintendo Entertainment System"));
        // Two unknown names both resolve to empty, yet they still do not count as matching.
        Assert.False(await GamesDb.PlatformsMatchAsync("Atari Jaguar", "Atari Lynx"));

        var wii = await GamesDb.GetPlatformByNameWithAlternateNamesAsync("wii");
        Assert.Equal("Nintendo Wii", wii!.Name);
        Assert.Equal(["Wii"], wii.PlatformAlternateNames!.Select(a => a.Alternate));
        Assert.Equal("Sony Playstation", (await GamesDb.GetPlatformByNameAsync("PlayStation"))!.Name);
        // The count includes the Windows platform inserted by TestDb.
        Assert.Equal(9, (await GamesDb.GetAllPlatformNamesAsync()).Count);
        Assert.Contains(new GamesDb.PlatformNameAltNamePair("Sega Genesis", "Sega Mega Drive"), await GamesDb.GetAllPlatformNamesWithAltNamesAsync());
    }

    [Fact]
    public async Task LikelyPlatformTakesTheStrictestPassThatMatches()
    {
        // The platforms are loaded once and passed to the synchronous overload, which itself
        // queries nothing.
        var platforms = await GamesDb.GetAllPlatformsWithAlternateNamesAsync();

        Assert.Equal("Nintendo Wii", GamesDb.GetLikelyPlatformName("nintendo wii", platforms));
        // These go from loosest to strictest: an exact name ignoring case, an alternate name, and
        // a name differing only in punctuation. "Sega Mega Drive 2" matches because it contains
        // the alternate name "Sega Mega Drive".
        Assert.Equal("Super Nintendo Entertainment System", GamesDb.GetLikelyPlatformName("Super Famicom", platforms));
        Assert.Equal("Nintendo Game Boy Advance", GamesDb.GetLikelyPlatformName("Nintendo - Game Boy Advance", platforms));
        Assert.Equal("Sega Genesis", GamesDb.GetLikelyPlatformName("Sega Mega Drive 2", platforms));
        // Too short a share of the platform name: no match, the input comes back.
        Assert.Equal("Sega", GamesDb.GetLikelyPlatformName("Sega", platforms));
        // Blank input gives an empty string, while an unmatched word such as "Sega" is returned as
        // it was given.
        Assert.Equal(string.Empty, await GamesDb.GetLikelyPlatformNameAsync(" "));
    }

    [Fact]
    public async Task EmulatorDefinitionsCarryTheirPlatformCommandLines()
    {
        var retroArch = Assert.Single(await GamesDb.GetEmulatorsByNameWithPlatformsAsync("RetroArch"));
        var snes = retroArch.Platforms!.Single(p => p.Platform == "Super Nintendo Entertainment System");
        // The command line is stored with its quotes and backslash exactly as the emulator needs
        // them.
        Assert.Equal("-L \"cores\\snes9x_libretro.dll\"", snes.CommandLine);
        Assert.Equal(["Nintendo GameCube", "Nintendo Wii"],
            (await GamesDb.GetEmulatorsByNameWithPlatformsAsync("Dolphin")).Single().Platforms!.Select(p => p.Platform).Order());
        Assert.Contains("Arcade", (await GamesDb.GetEmulatorsByNameWithPlatformsAsync("MAME")).Single().Platforms!.Select(p => p.Platform));
        // Without the WithPlatforms variant, Platforms is null rather than an empty list.
        Assert.Null((await GamesDb.GetEmulatorsByNameAsync("MAME")).Single().Platforms);
        // The three emulators are RetroArch, Dolphin and MAME.
        Assert.Equal(3, (await GamesDb.GetEmulatorsWithPlatformsAsync()).Count);
    }

    [Fact]
    public async Task EmulatorNameMatchingIgnoresCase()
    {
        Assert.Equal("RetroArch", Assert.Single(await GamesDb.GetEmulatorsByNameWithPlatformsAsync("retroarch")).Name);
        Assert.Equal("Dolphin", Assert.Single(await GamesDb.GetEmulatorsByNameAsync("DOLPHIN")).Name);
    }

    [Fact]
    public async Task RecommendedEmulatorIsTheFirstRecommendedByName()
    {
        Assert.Equal("Dolphin", (await GamesDb.GetRecommendedEmulatorForPlatformAsync("Nintendo Wii"))!.Name);
        // MAME also runs the NES but is not recommended for it.
        Assert.Equal("RetroArch", await GamesDb.GetRecommendedEmulatorNameForPlatformAsync("Nintendo Entertainment System"));
        // No emulator is linked to Windows, so there is no recommendation.
        Assert.Null(await GamesDb.GetRecommendedEmulatorForPlatformAsync("Windows"));
    }

    [Fact]
    public async Task EmulatorsByPlatformNameListEveryEmulatorForThePlatform()
    {
        // Every emulator linked to the platform is listed, recommended or not.
        Assert.Equal(["MAME", "RetroArch"], (await GamesDb.GetEmulatorsByPlatformName("Sega Genesis")).Select(e => e.Name).Order());
        Assert.Equal(["Dolphin"], (await GamesDb.GetEmulatorsByPlatformNameDisregardSteam("Nintendo GameCube")).Select(e => e.Name));
    }
}
