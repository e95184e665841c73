/*
 * Describes the DbGame entity to an Entity Framework Core RuntimeModel so that EF can map it
 * without reading attributes or configuration code. Create adds the entity type to the model,
 * registers its 26 mapped properties, makes DatabaseID the primary key and adds four indexes.
 * CreateAnnotations then attaches relational settings that place the entity in the Games table.
 * Both methods work on the same RuntimeModel, and CreateAnnotations must receive the
 * RuntimeEntityType that Create returned, so Create has to run first.
 */
namespace Unbroken.ValtaLor.LocalDb.CompiledModels
{
    /// <summary>
    /// The EntityFrameworkInternal attribute marks this class as EF Core support API rather than
    /// something application code calls directly.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.EntityFrameworkInternal]
    public class DbGameEntityType
    {
        /// <summary>
        /// Builds the DbGame entity type in the given model and returns it, so the caller can later
        /// pass it to CreateAnnotations. When baseEntityType is left null, DbGame has no base
        /// entity type in this model.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            // The first argument is the entity name, which is the full CLR type name. Snapshot
            // change tracking makes EF keep a copy of each loaded entity's original values and
            // compare them during SaveChanges, so DbGame needs no change-notification interfaces.
            // The remaining arguments are positional, so their order must keep matching
            // AddEntityType's parameter list.
            var runtimeEntityType = model.AddEntityType(
                "Unbroken.ValtaLor.LocalDb.DbModels.DbGame",
                typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame),
                baseEntityType,
                false,
                global::Microsoft.EntityFrameworkCore.ChangeTrackingStrategy.Snapshot,
                null,
                false,
                null,
                null,
                0,
                26,
                0,
                1,
                0,
                0,
                0,
                4,
                0,
                1,
                0);

            // Every property is bound twice through reflection: to its public property and to the
            // hidden field that C# creates for an auto-property, which lets EF read and write
            // values without calling setters. DeclaredOnly restricts the lookup to members
            // declared on DbGame itself, so moving a property to a base class, or giving it a
            // hand-written body, makes these lookups return null. For this key,
            // ValueGenerated.OnAdd with sentinel 0 means a new DbGame whose DatabaseID is still 0
            // gets a database-assigned value on insert. A nonzero value is sent as given.
            // PropertySaveBehavior.Throw makes SaveChanges throw if the key of an already-saved
            // row is changed.
            var databaseID = runtimeEntityType.AddProperty(
                "DatabaseID",
                typeof(int),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("DatabaseID", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<DatabaseID>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: false,
                valueGenerated: global::Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: 0);

            // The float? type combined with nullable: true lets the column hold NULL when no
            // rating exists. No sentinel is passed because null is already the default for this
            // type.
            var communityRating = runtimeEntityType.AddProperty(
                "CommunityRating",
                typeof(float?),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("CommunityRating", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<CommunityRating>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // No nullable argument is passed, so the count is required. Its sentinel is 0, the CLR
            // default for int.
            var communityRatingCount = runtimeEntityType.AddProperty(
                "CommunityRatingCount",
                typeof(int),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("CommunityRatingCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<CommunityRatingCount>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0);

            // Left non-nullable, so every saved game needs a CompareName. This column is indexed
            // alone and also as the second column after Platform.
            var compareName = runtimeEntityType.AddProperty(
                "CompareName",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("CompareName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<CompareName>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));

            // A required flag whose sentinel is false, the default value of bool.
            var cooperative = runtimeEntityType.AddProperty(
                "Cooperative",
                typeof(bool),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Cooperative", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Cooperative>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: false);

            // The bool? type with nullable: true gives three states: true, false, or NULL for
            // unknown.
            var dOS = runtimeEntityType.AddProperty(
                "DOS",
                typeof(bool?),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("DOS", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<DOS>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // This is one of many optional text columns, marked with nullable: true. A null value
            // is stored as NULL rather than rejected.
            var developer = runtimeEntityType.AddProperty(
                "Developer",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Developer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Developer>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column. An absent value is stored as NULL.
            var eSRB = runtimeEntityType.AddProperty(
                "ESRB",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("ESRB", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<ESRB>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Genres is a single required string column, not a separate table. How several genres
            // fit into it depends on the code that fills it.
            var genres = runtimeEntityType.AddProperty(
                "Genres",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Genres", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Genres>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));

            // The int? type makes this nullable, so an unknown player count is stored as NULL
            // rather than 0.
            var maxPlayers = runtimeEntityType.AddProperty(
                "MaxPlayers",
                typeof(int?),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("MaxPlayers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<MaxPlayers>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Required. Name forms the second column of the (Platform, Name) index.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Name>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));

            // Optional text column. The local variable is named after the property, as all the
            // others are.
            var overview = runtimeEntityType.AddProperty(
                "Overview",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Overview", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Overview>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Required. Platform is the leading column of both composite indexes, so those indexes
            // help queries that filter on Platform.
            var platform = runtimeEntityType.AddProperty(
                "Platform",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Platform", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Platform>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));

            // Optional text column, stored as NULL when absent.
            var publisher = runtimeEntityType.AddProperty(
                "Publisher",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("Publisher", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<Publisher>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // DateTime? with nullable: true allows an unknown date. ReleaseYear further down is a
            // separate nullable column, so it can hold a value when the full date is unknown.
            var releaseDate = runtimeEntityType.AddProperty(
                "ReleaseDate",
                typeof(global::System.DateTime?),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("ReleaseDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<ReleaseDate>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column.
            var releaseType = runtimeEntityType.AddProperty(
                "ReleaseType",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("ReleaseType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<ReleaseType>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // A nullable int that is independent of ReleaseDate. Nothing here keeps the two
            // consistent.
            var releaseYear = runtimeEntityType.AddProperty(
                "ReleaseYear",
                typeof(int?),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("ReleaseYear", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<ReleaseYear>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column. It sits alongside SetupMD5 and SetupParameters as three
            // independent nullable values.
            var setupFile = runtimeEntityType.AddProperty(
                "SetupFile",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("SetupFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<SetupFile>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Kept as an optional string. Nothing in this mapping checks its length or format.
            var setupMD5 = runtimeEntityType.AddProperty(
                "SetupMD5",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("SetupMD5", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<SetupMD5>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column.
            var setupParameters = runtimeEntityType.AddProperty(
                "SetupParameters",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("SetupParameters", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<SetupParameters>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // The Startup group mirrors the three Setup columns above, and each of its columns is
            // nullable on its own.
            var startupFile = runtimeEntityType.AddProperty(
                "StartupFile",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("StartupFile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<StartupFile>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional string, with no format constraint at the model level.
            var startupMD5 = runtimeEntityType.AddProperty(
                "StartupMD5",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("StartupMD5", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<StartupMD5>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column.
            var startupParameters = runtimeEntityType.AddProperty(
                "StartupParameters",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("StartupParameters", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<StartupParameters>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // The int? type with nullable: true allows games that have no SteamAppId. The property
            // is indexed further down.
            var steamAppId = runtimeEntityType.AddProperty(
                "SteamAppId",
                typeof(int?),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("SteamAppId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<SteamAppId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column. The value is not validated as a URL by this mapping.
            var videoURL = runtimeEntityType.AddProperty(
                "VideoURL",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("VideoURL", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<VideoURL>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Optional text column. Like VideoURL, it is not validated as a URL here.
            var wikipediaURL = runtimeEntityType.AddProperty(
                "WikipediaURL",
                typeof(string),
                propertyInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetProperty("WikipediaURL", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Unbroken.ValtaLor.LocalDb.DbModels.DbGame).GetField("<WikipediaURL>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // The key is built from the databaseID property object created above. It must exist in
            // this entity type before SetPrimaryKey can use it.
            var key = runtimeEntityType.AddKey(
                new[] { databaseID });
            // This makes DatabaseID the single-column primary key that EF uses for identity
            // resolution and for updates and deletes.
            runtimeEntityType.SetPrimaryKey(key);

            // The index covers CompareName alone. No unique flag is passed, so duplicate
            // CompareName values are allowed.
            var nameWithoutArticles = runtimeEntityType.AddIndex(
                new[] { compareName });

            // The trailing 0 keeps this variable from colliding with the steamAppId property
            // variable. The index is not unique, so many rows may share a SteamAppId or hold NULL.
            var steamAppId0 = runtimeEntityType.AddIndex(
                new[] { steamAppId });

            // Column order matters here: Platform comes first, then CompareName. A query that
            // filters only on CompareName cannot seek through this index and relies on the
            // single-column index instead.
            var platform0 = runtimeEntityType.AddIndex(
                new[] { platform, compareName });

            // This index covers the same leading Platform column but pairs it with Name rather
            // than CompareName. It is also non-unique, so the same name may repeat on one
            // platform.
            var platform1 = runtimeEntityType.AddIndex(
                new[] { platform, name });

            // The returned object is the one CreateAnnotations expects.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds relational annotations to the entity type that Create returned. Calling it on any
        /// other entity type would map that type to the same table.
        /// </summary>
        public static void CreateAnnotations(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // Null values for the function, SQL query and view annotations mean the entity is not
            // read from a table-valued function, a raw SQL query or a view.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // A null schema leaves the table in the database's default schema.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Maps DbGame to the table named Games. Renaming it here requires the existing
            // database table to match, or queries fail.
            runtimeEntityType.AddAnnotation("Relational:TableName", "Games");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            // A null view schema accompanies the null view name above, so no view mapping is
            // configured.
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
