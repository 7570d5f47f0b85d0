/*
 * Lists three storage kinds valued 0 to 2; LicenseContext keeps one in its storageKind field.
 */
using System.Reflection;

namespace Storage
{
    internal enum StorageKind
    {
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        Inbuilt,
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        ExternalAssembly,
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        HardDisk
    }
}
