/*
 * Maps alternate platform names to the PlatformAlternateNames table, with one row per name and
 * alternate pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbPlatformAltNameConfiguration : IEntityTypeConfiguration<DbPlatformAlternateName>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbPlatformAlternateName> builder)
    {
        builder.ToTable("PlatformAlternateNames");
        // The same alternate may belong to several platforms, since only the pair must be unique.
        builder.HasKey(m => new { m.Name, m.Alternate });
        builder.HasIndex(m => m.Name);
        builder.HasIndex(m => m.Alternate);
    }

    #endregion
}
