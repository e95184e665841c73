/*
 * Maps games to the Games table keyed by DatabaseID, links their alternate titles through that ID,
 * and indexes the columns used for name, platform and Steam lookups.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbGameConfiguration : IEntityTypeConfiguration<DbGame>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbGame> builder)
    {
        builder.ToTable("Games");
        builder.HasKey(m => m.DatabaseID);
        builder.HasIndex(m => new { m.Platform, m.Name });

        // Alternate-title rows point back by DatabaseID; they have no navigation to the game.
        builder
            .HasMany(m => m.AlternateNames)
            .WithOne()
            .HasForeignKey(m => m.DatabaseID)
            .HasPrincipalKey(m => m.DatabaseID);

        // The composite index serves searches within one platform, and the single index serves
        // searches across all platforms.
        builder.HasIndex(m => new { m.Platform, m.CompareName });
        builder.HasIndex(m => m.CompareName);
        builder.HasIndex(m => m.SteamAppId);
    }

    #endregion
}
