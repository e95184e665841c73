/*
 * Builds one EF Core runtime model for LocalDbContext, once, in the static constructor. Seven
 * entity types are created first, then three foreign keys that link pairs of them, then each
 * type's annotations. The finished model is frozen by FinalizeModel and exposed through Instance.
 */
namespace Unbroken.ValtaLor.LocalDb.CompiledModels
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::Unbroken.ValtaLor.LocalDb.LocalDbContext))]
    public class LocalDbContextModel : global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel
    {
        /// <summary>
        /// Read once when the type loads; true only if the AppContext switch exists and is set to
        /// true.
        /// </summary>
        private static readonly bool _useOldBehavior31751 =
            global::System.AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled31751) && enabled31751;

        static LocalDbContextModel()
        {
            var model = new LocalDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // Otherwise Initialize runs on a new thread with a 10 MB stack (10 * 1024 * 1024
                // bytes). Join blocks until that thread ends, so the static constructor still
                // finishes only after the model is built.
                var thread = new global::System.Threading.Thread(() => model.Initialize(), 10 * 1024 * 1024);
                thread.Start();
                thread.Join();
            }

            // Instance returns this finalized model, not the object Initialize filled in.
            _instance = (LocalDbContextModel)model.FinalizeModel();
        }

        private static LocalDbContextModel _instance;
        public static global::Microsoft.EntityFrameworkCore.Metadata.IModel Instance => _instance;

        private void Initialize()
        {
            // Every entity type is created before any foreign key, because each CreateForeignKey1
            // call takes two of them.
            var dbAlternateName = DbAlternateNameEntityType.Create(this);
            var dbEmulator = DbEmulatorEntityType.Create(this);
            var dbEmulatorPlatform = DbEmulatorPlatformEntityType.Create(this);
            var dbGame = DbGameEntityType.Create(this);
            var dbGameImage = DbGameImageEntityType.Create(this);
            var dbPlatform = DbPlatformEntityType.Create(this);
            var dbPlatformAlternateName = DbPlatformAlternateNameEntityType.Create(this);

            DbAlternateNameEntityType.CreateForeignKey1(dbAlternateName, dbGame);
            DbEmulatorPlatformEntityType.CreateForeignKey1(dbEmulatorPlatform, dbEmulator);
            DbPlatformAlternateNameEntityType.CreateForeignKey1(dbPlatformAlternateName, dbPlatform);

            DbAlternateNameEntityType.CreateAnnotations(dbAlternateName);
            DbEmulatorEntityType.CreateAnnotations(dbEmulator);
            DbEmulatorPlatformEntityType.CreateAnnotations(dbEmulatorPlatform);
            DbGameEntityType.CreateAnnotations(dbGame);
            DbGameImageEntityType.CreateAnnotations(dbGameImage);
            DbPlatformEntityType.CreateAnnotations(dbPlatform);
            DbPlatformAlternateNameEntityType.CreateAnnotations(dbPlatformAlternateName);

            AddAnnotation("ProductVersion", "10.0.12");
        }

        /// <summary>
        /// entityTypeCount matches the seven Create calls in Initialize.
        /// </summary>
        private LocalDbContextModel()
            : base(skipDetectChanges: false, modelId: new global::System.Guid("f7c7f953-5355-45ee-b9d5-e80bf1e9e081"), entityTypeCount: 7)
        {
        }
    }
}
