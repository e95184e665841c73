/*
 * Maps emulators to the Emulators table, keyed by Name, and links each emulator to its platform
 * rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbEmulatorConfiguration : IEntityTypeConfiguration<DbEmulator>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbEmulator> builder)
    {
        builder.ToTable("Emulators");
        builder.HasKey(m => m.Name);

        // Platform rows have no navigation back to the emulator, so WithOne is empty; their
        // Emulator column holds the emulator Name.
        builder
            .HasMany(m => m.Platforms)
            .WithOne()
            .HasForeignKey(m => m.Emulator)
            .HasPrincipalKey(m => m.Name);
    }

    #endregion
}
