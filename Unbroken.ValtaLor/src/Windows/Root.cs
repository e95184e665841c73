namespace Unbroken.ValtaLor.Windows
{
    /// <summary>
    /// The program's shared services, as the plug-ins reach them.
    /// </summary>
    public static class Root
    {
        public static Logging Logging => Logging.Instance;

        /// <summary>
        /// The library, set by the start (DataManager.Start).
        /// </summary>
        public static DataManager DataManager { get; set; }
    }
}
