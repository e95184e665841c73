/*
 * Pairs a platform Name with one alternate name for it.
 */
namespace Unbroken.ValtaLor.LocalDb.DbModels
{
    public class DbPlatformAlternateName
    {
        #region Properties

        public string? Alternate { get; set; }

        public string? Name { get; set; }

        #endregion
    }
}
