/*
 * Holds one shared dictionary from names to integer indexes, null until something assigns it.
 */
using System.Collections.Generic;

internal class NameIndexCache
{
    internal static Dictionary<string, int> nameIndex;
}
