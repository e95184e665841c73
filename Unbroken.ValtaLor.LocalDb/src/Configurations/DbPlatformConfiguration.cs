/*
 * Maps platforms to the Platforms table, keyed by Name, and links their alternate names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbPlatformConfiguration : IEntityTypeConfiguration<DbPlatform>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbPlatform> builder)
    {
        builder.ToTable("Platforms");
        builder.HasKey(m => m.Name);

        // Alternate-name rows point back through their Name column, which holds this platform's
        // Name.
        builder
            .HasMany(m => m.PlatformAlternateNames)
            .WithOne()
            .HasForeignKey(m => m.Name)
            .HasPrincipalKey(m => m.Name);
    }

    #endregion
}
