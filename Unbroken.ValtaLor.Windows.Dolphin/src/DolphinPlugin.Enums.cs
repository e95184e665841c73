/*
 * Private enums sort a game into GameCube or Wii and tell where a GameCube save was found.
 */
namespace Unbroken.ValtaLor.Windows.Dolphin
{
    public partial class DolphinPlugin
    {
        private enum DolphinPlatformType
        {
            Unknown,
            GameCube,
            Wii
        }

        private enum GameCubeSaveSourceKind
        {
            Unknown,
            Folder,
            CardA,
            CardB
        }
    }
}
