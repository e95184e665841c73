/*
 * Registers the DbPlatformAlternateName entity in the compiled EF Core model: each row pairs a
 * platform Name with one Alternate for it. Create adds the type, its two key properties and its
 * two indexes. CreateForeignKey1 must run once both this type and the platform type exist; it ties
 * Name to the platform's Name key and adds the PlatformAlternateNames collection on the platform
 * side. CreateAnnotations then maps the type to the PlatformAlternateNames table.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Unbroken.ValtaLor.LocalDb.DbModels;

#pragma warning disable 219, 612, 618
#nullable disable

namespace Unbroken.ValtaLor.LocalDb.CompiledModels
{
    [EntityFrameworkInternal]
    public class DbPlatformAlternateNameEntityType
    {
        /// <summary>
        /// Two properties forming the key (Name, Alternate), one foreign key to the platform and
        /// an index on each side.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "Unbroken.ValtaLor.LocalDb.DbModels.DbPlatformAlternateName",
                typeof(DbPlatformAlternateName),
                baseEntityType,
                propertyCount: 2,
                foreignKeyCount: 1,
                unnamedIndexCount: 2,
                keyCount: 1);

            // Name and Alternate both belong to the key, so neither is generated and both throw if
            // changed after the row is saved. Changing either means deleting the row and adding a
            // new one.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(DbPlatformAlternateName).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbPlatformAlternateName).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                afterSaveBehavior: PropertySaveBehavior.Throw);

            var alternate = runtimeEntityType.AddProperty(
                "Alternate",
                typeof(string),
                propertyInfo: typeof(DbPlatformAlternateName).GetProperty("Alternate", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbPlatformAlternateName).GetField("<Alternate>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                afterSaveBehavior: PropertySaveBehavior.Throw);

            // With the key (Name, Alternate), a platform can list a given alternate only once,
            // while the same alternate text can still appear under two platforms.
            var key = runtimeEntityType.AddKey(
                new[] { name, alternate });
            runtimeEntityType.SetPrimaryKey(key);

            // These are separate single-column indexes. The one on Alternate serves lookups
            // starting from an alternate; the one on Name covers the foreign key column.
            var index = runtimeEntityType.AddIndex(
                new[] { alternate });

            var index0 = runtimeEntityType.AddIndex(
                new[] { name });

            return runtimeEntityType;
        }

        public static RuntimeForeignKey CreateForeignKey1(RuntimeEntityType declaringEntityType, RuntimeEntityType principalEntityType)
        {
            // Name doubles as the foreign key, so principalEntityType must already have a key on
            // its Name property for FindKey to find. Cascade deletes a platform's alternate names
            // along with it, and required means every row must point to an existing platform.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("Name") },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Name") }),
                principalEntityType,
                deleteBehavior: DeleteBehavior.Cascade,
                required: true);

            // The navigation exists only on the platform (onDependent false). PreferField makes EF
            // Core read and fill the PlatformAlternateNames backing field rather than going
            // through the property.
            var platformAlternateNames = principalEntityType.AddNavigation("PlatformAlternateNames",
                runtimeForeignKey,
                onDependent: false,
                typeof(List<DbPlatformAlternateName>),
                propertyInfo: typeof(DbPlatform).GetProperty("PlatformAlternateNames", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbPlatform).GetField("<PlatformAlternateNames>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                propertyAccessMode: PropertyAccessMode.PreferField);

            return runtimeForeignKey;
        }

        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Apart from the table name, every relational mapping annotation is null, so the type
            // maps to a plain table.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "PlatformAlternateNames");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
