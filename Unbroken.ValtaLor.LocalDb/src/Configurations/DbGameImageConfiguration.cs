/*
 * Maps game image records to the GameImages table, keyed by file name, so each file appears only
 * once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Configurations;

internal class DbGameImageConfiguration : IEntityTypeConfiguration<DbGameImage>
{
    #region Methods

    public void Configure(EntityTypeBuilder<DbGameImage> builder)
    {
        builder.ToTable("GameImages");
        builder.HasKey(m => m.FileName);
        // Lets a game's images be fetched by type.
        builder.HasIndex(m => new {m.DatabaseID, m.Type});
    }

    #endregion
}
