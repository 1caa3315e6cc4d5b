// net48 lacks this type; the positional record ProgressSnapshot needs it.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
