/*
 * Stored in LauncherSettings; SettingsStore writes it to JSON by member name.
 */
namespace SpotStart;

public enum ClickMode
{
    SingleClick,
    DoubleClick,
    KeyboardOnly
}
