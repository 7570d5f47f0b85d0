using System.Reflection;
using System.Security.Cryptography;

namespace Licensing
{
    /// <summary>
    /// Stand-in for the hidden strings and options. The first commit reads its strings by index
    /// from a table that this build does not carry, so GetString gives a fixed key per index
    /// instead of the real text, and eo reads every option as set. Nothing here decodes anything.
    /// </summary>
    internal static class Utilities
    {
        internal static string GetString(int index) => "#" + index;

        internal static bool eo(int index) => true;

        internal static SymmetricAlgorithm CreateCipher() => Rijndael.Create();

        internal static string eu(Assembly assembly) => assembly.Location;
    }
}
