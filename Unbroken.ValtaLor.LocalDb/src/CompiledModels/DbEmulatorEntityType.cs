/*
 * Builds Entity Framework Core's runtime metadata for the DbEmulator entity so the model can be
 * used without building it from configuration at startup. Create registers the entity type on the
 * given RuntimeModel, adds its ten scalar properties, and makes Name the single-column primary
 * key. CreateAnnotations then takes the RuntimeEntityType that Create returned and attaches the
 * relational mapping, which points the entity at the "Emulators" table. Create must run first,
 * because CreateAnnotations only decorates an entity type that already exists.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Unbroken.ValtaLor.LocalDb.DbModels;

#pragma warning disable 219, 612, 618
#nullable disable

namespace Unbroken.ValtaLor.LocalDb.CompiledModels
{
    /// <summary>
    /// The attribute marks the class as Entity Framework internal API surface rather than
    /// application code.
    /// </summary>
    [EntityFrameworkInternal]
    public class DbEmulatorEntityType
    {
        /// <summary>
        /// A null baseEntityType registers DbEmulator as a root type with no inheritance parent.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The count arguments pre-size the entity's metadata collections, so they must match
            // the members added below: ten AddProperty calls and one AddKey call.
            var runtimeEntityType = model.AddEntityType(
                "Unbroken.ValtaLor.LocalDb.DbModels.DbEmulator",
                typeof(DbEmulator),
                baseEntityType,
                propertyCount: 10,
                complexPropertyCount: 0,
                navigationCount: 1,
                foreignKeyCount: 0,
                unnamedIndexCount: 0,
                namedIndexCount: 0,
                keyCount: 1);
            // Name is the primary key, so it is non-nullable, and PropertySaveBehavior.Throw makes
            // a change to it after the row is saved throw instead of silently rekeying the row.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(DbEmulator).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                nullable: false);

            // This string is declared nullable, so the column may hold null.
            var applicableFileExtensions = runtimeEntityType.AddProperty(
                "ApplicableFileExtensions",
                typeof(string),
                propertyInfo: typeof(DbEmulator).GetProperty("ApplicableFileExtensions", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<ApplicableFileExtensions>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                nullable: true);

            // For this bool, false is the sentinel, the value EF treats as "not set", which is
            // also the CLR default.
            var autoExtract = runtimeEntityType.AddProperty(
                "AutoExtract",
                typeof(bool),
                propertyInfo: typeof(DbEmulator).GetProperty("AutoExtract", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<AutoExtract>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: false);

            // No nullable argument is passed here, so this string keeps AddProperty's default
            // nullability, unlike the string properties that pass nullable: true.
            var binaryFileName = runtimeEntityType.AddProperty(
                "BinaryFileName",
                typeof(string),
                propertyInfo: typeof(DbEmulator).GetProperty("BinaryFileName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<BinaryFileName>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never);

            var commandLine = runtimeEntityType.AddProperty(
                "CommandLine",
                typeof(string),
                propertyInfo: typeof(DbEmulator).GetProperty("CommandLine", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<CommandLine>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                nullable: true);

            // Like the other bool flags, this uses ValueGenerated.Never, so the stored value is
            // always the one the application set.
            var fileNameOnly = runtimeEntityType.AddProperty(
                "FileNameOnly",
                typeof(bool),
                propertyInfo: typeof(DbEmulator).GetProperty("FileNameOnly", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<FileNameOnly>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: false);

            var hideConsole = runtimeEntityType.AddProperty(
                "HideConsole",
                typeof(bool),
                propertyInfo: typeof(DbEmulator).GetProperty("HideConsole", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<HideConsole>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: false);

            var noQuotes = runtimeEntityType.AddProperty(
                "NoQuotes",
                typeof(bool),
                propertyInfo: typeof(DbEmulator).GetProperty("NoQuotes", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<NoQuotes>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: false);

            var noSpace = runtimeEntityType.AddProperty(
                "NoSpace",
                typeof(bool),
                propertyInfo: typeof(DbEmulator).GetProperty("NoSpace", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<NoSpace>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                sentinel: false);

            // The local name uRL follows the property name "URL" and is otherwise unused after
            // registration.
            var uRL = runtimeEntityType.AddProperty(
                "URL",
                typeof(string),
                propertyInfo: typeof(DbEmulator).GetProperty("URL", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(DbEmulator).GetField("<URL>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.Never,
                nullable: true);

            // The key has a single column, Name, which is the property that was registered with
            // the Throw after-save behavior.
            var key = runtimeEntityType.AddKey(
                new[] { name });
            // Marking this key as primary makes Name the identity used for tracking and for
            // updates.
            runtimeEntityType.SetPrimaryKey(key);
            // The returned type is the one CreateAnnotations expects, so callers pass it on once
            // the property set is complete.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds only relational annotations; properties and keys must already be in place from
        /// Create.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null values record explicitly that the entity has no function, schema, SQL query,
            // view or view-schema mapping.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Maps the entity to the "Emulators" table; with the schema left null, the database's
            // default schema applies.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Emulators");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
