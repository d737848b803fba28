/*
 * Declares an empty public class with no members or behavior.
 */
namespace AudioMixer.Audio
{
    public class Class1
    {
    }
}
