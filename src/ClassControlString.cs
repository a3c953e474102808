/*
 * Declares an empty public class in the SlimStrings namespace.
 */
namespace SlimStrings
{
    public class ClassControlString
    {
    }
}
