/*
 * Maps emulator and platform pairings, with their per-platform launch settings, to the
 * EmulatorPlatforms table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbEmulatorPlatformConfiguration : IEntityTypeConfiguration<DbEmulatorPlatform>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbEmulatorPlatform> builder)
    {
        builder.ToTable("EmulatorPlatforms");
        // The composite key allows one row per emulator and platform pair, so a repeated pair is a
        // duplicate key.
        builder.HasKey(m => new { m.Emulator, m.Platform });
    }

    #endregion
}
