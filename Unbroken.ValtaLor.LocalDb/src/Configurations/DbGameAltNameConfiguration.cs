/*
 * Maps a game's alternate titles to the GameAlternateTitles table and indexes them for lookups.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbGameAltNameConfiguration : IEntityTypeConfiguration<DbAlternateName>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbAlternateName> builder)
    {
        builder.ToTable("GameAlternateTitles");
        // One game may list the same alternate name more than once, but only under different
        // regions.
        builder.HasKey(m => new { m.DatabaseID, m.AlternateName, m.Region });
        // Serves lookups by compare value, optionally narrowed to one game.
        builder.HasIndex(m => new { m.AltNameCompareValue, m.DatabaseID });

        builder.HasIndex(m => m.DatabaseID);
    }

    #endregion
}
