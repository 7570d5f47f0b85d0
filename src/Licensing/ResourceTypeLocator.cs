using System;

namespace Licensing
{
    /// <summary>
    /// Stand-in for the hidden type lookup: the first commit names a type by metadata token,
    /// which this build does not carry. Its callers need only the type's assembly, so every token
    /// gives this class.
    /// </summary>
    internal static class ResourceTypeLocator
    {
        internal static RuntimeTypeHandle ResolveTypeHandle(int token) => typeof(ResourceTypeLocator).TypeHandle;
    }
}
