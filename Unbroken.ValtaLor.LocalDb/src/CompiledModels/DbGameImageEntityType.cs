/*
 * Registers the DbGameImage entity in the compiled EF Core model. Create adds the entity type with
 * its five properties, its key and its index, and returns that type. CreateAnnotations is then
 * called with the same type to map it to the GameImages table. The counts given to AddEntityType
 * are the number of properties, indexes and keys added below, so they change together with them.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Unbroken.ValtaLor.LocalDb.DbModels;

#pragma warning disable 219, 612, 618
#nullable disable

namespace Unbroken.ValtaLor.LocalDb.CompiledModels
{
    /// <summary>
    /// Static only. Create must run before CreateAnnotations, because the annotations are set on
    /// the type that Create returns.
    /// </summary>
    [EntityFrameworkInternal]
    public class DbGameImageEntityType
    {
        /// <summary>
        /// Five properties, keyed by FileName alone, with one index on DatabaseID and Type; images
        /// have no navigation to their game.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "Unbroken.ValtaLor.LocalDb.DbModels.DbGameImage",
                typeof(DbGameImage),
                baseEntityType,
                propertyCount: 5,
                unnamedIndexCount: 1,
                keyCount: 1);

            // FileName is the only key column and is never generated, so each image needs its file
            // name before saving. PropertySaveBehavior.Throw makes any change to it after the row
            // is saved throw instead of updating the row.
            var fileName = runtimeEntityType.AddProperty(
                "FileName",
                typeof(string),
                propertyInfo: typeof(DbGameImage).GetProperty("FileName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbGameImage).GetField("<FileName>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                afterSaveBehavior: PropertySaveBehavior.Throw);

            // CRC32 is a non-nullable uint, and its sentinel (the value EF Core treats as not set)
            // is 0u. DatabaseID below does the same with int 0.
            var cRC32 = runtimeEntityType.AddProperty(
                "CRC32",
                typeof(uint),
                propertyInfo: typeof(DbGameImage).GetProperty("CRC32", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbGameImage).GetField("<CRC32>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: 0u);

            var databaseID = runtimeEntityType.AddProperty(
                "DatabaseID",
                typeof(int),
                propertyInfo: typeof(DbGameImage).GetProperty("DatabaseID", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbGameImage).GetField("<DatabaseID>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: 0);

            // Region and Type are the only properties marked nullable, so only they accept null.
            var region = runtimeEntityType.AddProperty(
                "Region",
                typeof(string),
                propertyInfo: typeof(DbGameImage).GetProperty("Region", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbGameImage).GetField("<Region>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                nullable: true);

            var type = runtimeEntityType.AddProperty(
                "Type",
                typeof(string),
                propertyInfo: typeof(DbGameImage).GetProperty("Type", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbGameImage).GetField("<Type>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                nullable: true);

            // Because the key is FileName alone, two images with the same file name can't both be
            // stored, even with different DatabaseID values.
            var key = runtimeEntityType.AddKey(
                new[] { fileName });
            runtimeEntityType.SetPrimaryKey(key);

            // This index is composite and not unique. Entries are ordered by DatabaseID and then
            // Type, so it serves lookups by DatabaseID alone or by both columns, but not by Type
            // alone.
            var index = runtimeEntityType.AddIndex(
                new[] { databaseID, type });

            return runtimeEntityType;
        }

        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Only the table name gets a value; the null schema, view, function and SQL query
            // annotations leave the type mapped to a plain table.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "GameImages");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
