/*
 * Checks three small helpers: the sort and filter keys with their display labels, the Rijndael
 * string encryption, and reading a Wii U title from app.xml and the game's folder. The label
 * lookups return their input when no match exists.
 */
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Integrations.Nintendo;

namespace ValtaLor.Tests.Core;

[Collection("Core")]
public class LabelsTests
{
    [Fact]
    public void SortAndFilterKeysMapToTheirLabelsBothWays()
    {
        // The dictionary keeps its order, with Default, Manual and DateAdded first.
        var sortKeys = SortTypes.GetDictionary().Keys.Cast<string>().ToList();
        Assert.Equal(new[] { SortTypes.Default, SortTypes.Manual, SortTypes.DateAdded }, sortKeys.Take(3));
        Assert.Equal("Date Added", SortTypes.GetTranslatedName(SortTypes.DateAdded));
        Assert.Equal(SortTypes.ReleaseDateYear, SortTypes.GetKeyFromTranslatedName(SortTypes.GetTranslatedName(SortTypes.ReleaseDateYear)));
        // An unknown key or label comes back unchanged, in both directions.
        Assert.Equal("Unknown Key", SortTypes.GetTranslatedName("Unknown Key"));
        Assert.Equal("Not A Label", SortTypes.GetKeyFromTranslatedName("Not A Label"));

        Assert.Equal("Sort Title", FilterSortTypes.GetTranslatedName(FilterSortTypes.SortTitle));
        // ManufacturerReleaseDate has no label, so its translated name is the key itself.
        Assert.Equal(FilterSortTypes.ManufacturerReleaseDate, FilterSortTypes.GetTranslatedName(FilterSortTypes.ManufacturerReleaseDate));
        Assert.Equal(FilterSortTypes.ReleaseDate, FilterSortTypes.GetKeyFromTranslatedName("Release Date"));
    }

    [Fact]
    public void RijndaelRoundTripsAndRefusesKeysOfTheWrongLength()
    {
        var key = Rijndael.GenerateKey();
        var seed = Rijndael.GenerateSeed();
        var encrypted = Rijndael.Encrypt("token|rom|1000|AAA", key, seed);
        // The 18-character plaintext gives a 44-character result with the generated key and seed.
        Assert.Equal(44, encrypted.Length);
        Assert.Equal("token|rom|1000|AAA", Rijndael.Decrypt(encrypted, key, seed));

        var guidKey = Guid.NewGuid();
        // A Guid key and seed encrypt as their 32-character "N" form does, so the two overloads
        // agree.
        Assert.Equal("x", Rijndael.Decrypt(Rijndael.Encrypt("x", guidKey, guidKey), guidKey.ToString("N"), guidKey.ToString("N")));

        // A key one character short, or a seed five characters short, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Rijndael.Encrypt("x", key.Substring(1), seed));
        Assert.Throws<ArgumentException>(() => Rijndael.Decrypt(encrypted, key, seed.Substring(5)));
    }

    [Fact]
    public void WiiUTitleComesFromAppXmlAndTheGameFolder()
    {
        // The game's files sit in a code folder under a folder named for the game, inside a fresh
        // temporary folder.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "My Game", "code");
        Directory.CreateDirectory(folder);
        try
        {
            var appPath = Path.Combine(folder, "game.rpx");
            // Without app.xml next to the rpx file there is no title id.
            Assert.Null(WiiUHelper.GetTitleId(appPath));

            File.WriteAllLines(Path.Combine(folder, "app.xml"), new[] { "<app>", "  <title_id type=\"hexBinary\" length=\"8\">0005000010101A00</title_id>", "</app>" });
            Assert.Equal("0005000010101A00", WiiUHelper.GetTitleId(appPath));
            // The title is the name of the folder above code.
            Assert.Equal("My Game", WiiUHelper.GetTitle(appPath));
            Assert.Null(WiiUHelper.GetTitle(""));
        }
        finally
        {
            // Deletes the whole temporary folder, two levels above code.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), true);
        }
    }
}
