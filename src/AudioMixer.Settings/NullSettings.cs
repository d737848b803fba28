/*
 * Declares an empty class with no members or state.
 */
namespace AudioMixer.Settings;

public class NullSettings
{
}
