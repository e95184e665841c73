/*
 * Gives the fixed controller category names as string properties, plus a collection of all eleven
 * that is built on first read.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public static class GameControllerCategories
{
    /// <summary>
    /// Null until AllCategories is first read. After that, the same list instance is returned on
    /// every read.
    /// </summary>
    private static List<string>? all;

    public static IReadOnlyCollection<string> AllCategories
    {
        get
        {
            if (all is not null)
            {
                return all;
            }

            // Callers see this order. A new category needs both a property below and an entry
            // here.
            all =
            [
                Gamepad,
                Joystick,
                Keyboard,
                LightGun,
                Motion,
                Mouse,
                Paddle,
                Rhythm,
                TrackBall,
                VR,
                WheelYoke
            ];

            return all;
        }
    }

    public static string Gamepad => "Gamepad";
    public static string Joystick => "Joystick";
    public static string Keyboard => "Keyboard";
    public static string LightGun => "Light Gun";
    public static string Motion => "Motion";
    public static string Mouse => "Mouse";
    public static string Paddle => "Paddle";
    public static string Rhythm => "Rhythm";
    public static string TrackBall => "Trackball";
    public static string VR => "VR";
    public static string WheelYoke => "Wheel/Yoke";
}
