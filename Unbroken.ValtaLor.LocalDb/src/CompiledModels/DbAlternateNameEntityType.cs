/*
 * Describes the DbAlternateName entity to Entity Framework Core as ready-made runtime metadata.
 * Create adds the type to the given RuntimeModel with its four properties, a composite primary key
 * and two indexes. CreateForeignKey1 then ties it to a principal entity type through DatabaseID
 * and gives that principal an AlternateNames collection. CreateAnnotations maps the type to the
 * GameAlternateTitles table. CreateForeignKey1 finds properties and keys by name, so it must run
 * after Create has added this type's DatabaseID property and after the principal has a key on its
 * own DatabaseID.
 */
#pragma warning disable 219, 612, 618
#nullable disable

namespace Unbroken.ValtaLor.LocalDb.CompiledModels
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.EntityFrameworkInternal]
    public class DbAlternateNameEntityType
    {
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType baseEntityType = null)
        {
            // The count arguments match what this method and CreateForeignKey1 add: four
            // AddProperty calls, one key, two indexes and one foreign key. Keep them in step with
            // those calls when a property, index or key is added or removed.
            var runtimeEntityType = model.AddEntityType(
                "Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName",
                typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName),
                baseEntityType,
                sharedClrType: false,
                indexerPropertyInfo: null,
                propertyBag: false,
                discriminatorProperty: null,
                discriminatorValue: null,
                derivedTypesCount: 0,
                propertyCount: 4,
                navigationCount: 0,
                complexPropertyCount: 0,
                foreignKeyCount: 1,
                unnamedIndexCount: 2,
                keyCount: 1);

            // PreferField with the auto-property backing field makes EF read and write the field
            // directly rather than going through the property accessors. ValueGenerated.Never
            // means the application must supply the value, and the sentinel 0 is the value treated
            // as unset. Because this is part of the key, afterSaveBehavior Throw rejects any
            // change to it once the row is saved.
            var databaseID = runtimeEntityType.AddProperty(
                "DatabaseID",
                typeof(int),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetProperty("DatabaseID", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetField("<DatabaseID>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: 0);

            // This is the second key part, so it also throws if changed after saving. Renaming an
            // alternate title means removing the row and adding a new one rather than editing it
            // in place.
            var alternateName = runtimeEntityType.AddProperty(
                "AlternateName",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetProperty("AlternateName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetField("<AlternateName>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: null);

            // Region is the third key part and keeps the same save rules as the other key columns.
            // Because it is in the key, the same title can be stored once per region for a game.
            var region = runtimeEntityType.AddProperty(
                "Region",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetProperty("Region", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetField("<Region>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: null);

            // This is the only property that may still be saved after insert, since it is not part
            // of any key. No sentinel is given here, unlike the three properties above.
            var altNameCompareValue = runtimeEntityType.AddProperty(
                "AltNameCompareValue",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetProperty("AltNameCompareValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName).GetField("<AltNameCompareValue>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never,
                beforeSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save);

            // The primary key is DatabaseID plus AlternateName plus Region. For example, (5, "X",
            // "EU") and (5, "X", "US") are two valid rows, while a second (5, "X", "EU") would
            // collide with the first.
            var key = runtimeEntityType.AddKey(
                new[] { databaseID, alternateName, region });
            runtimeEntityType.SetPrimaryKey(key);
            // This index on the foreign-key column alone covers loading every alternate name for
            // one DatabaseID. It is not unique, because one DatabaseID has many rows.
            var index = runtimeEntityType.AddIndex(
                new[] { databaseID },
                unique: false);

            // This index leads with AltNameCompareValue, so lookups by compare value can use it.
            // It is not unique, so equal compare values may repeat within one game or across
            // games.
            var index0 = runtimeEntityType.AddIndex(
                new[] { altNameCompareValue, databaseID },
                unique: false);

            return runtimeEntityType;
        }

        /// <summary>
        /// Links this type's DatabaseID to the principal's key on its own DatabaseID. Cascade means
        /// deleting the principal row also deletes its alternate names, and required means every
        /// alternate name must belong to a principal.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeForeignKey CreateForeignKey1(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType declaringEntityType, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType principalEntityType)
        {
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("DatabaseID") },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("DatabaseID") }),
                principalEntityType,
                deleteBehavior: global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade,
                required: true);

            // onDependent false puts the navigation on the principal side, as a List of
            // DbAlternateName read through DbGame's backing field. No navigation back to the
            // principal is added to DbAlternateName, which matches navigationCount 0 in Create.
            var alternateNames = principalEntityType.AddNavigation("AlternateNames",
                runtimeForeignKey,
                onDependent: false,
                typeof(global::System.Collections.Generic.List<global::Unbroken.ValtaLor.LocalDb.DbModels.DbAlternateName>),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("AlternateNames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<AlternateNames>k__BackingField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                propertyAccessMode: global::Microsoft.EntityFrameworkCore.PropertyAccessMode.PreferField);

            return runtimeForeignKey;
        }

        /// <summary>
        /// The null values leave schema, view, SQL query and function unset, so the entity maps
        /// only to the named table.
        /// </summary>
        public static void CreateAnnotations(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // The table name differs from the class name, so any raw SQL must use
            // GameAlternateTitles.
            runtimeEntityType.AddAnnotation("Relational:TableName", "GameAlternateTitles");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
