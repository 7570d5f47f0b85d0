using System;
using System.IO;
using Licensing;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELTENIA.Tests
{
    /// <summary>
    /// Removes the licence records that a test writes: the registry keys under the current user
    /// and the files beside the assembly.
    /// </summary>
    internal static class Stores
    {
        internal static void Clear()
        {
            foreach (string name in new[] { ActivationLicenseProvider.DefaultLicenseName, ActivationLicenseProvider.AlternateLicenseName, ActivationLicenseProvider.ku(false) })
            {
                Registry.CurrentUser.DeleteSubKeyTree(ActivationLicenseProvider.StorePaths.mg + name + Utilities.GetString(172), false);
                File.Delete(Path.Combine(AssemblyFolder, name));
            }
        }

        internal static string AssemblyFolder => Path.GetDirectoryName(typeof(ActivationLicenseProvider).Assembly.Location);

        /// <summary>The signed layout: a 4-byte signature length, the signature, the body.</summary>
        internal static byte[] Signed(byte[] signature, byte[] body)
        {
            byte[] data = new byte[4 + signature.Length + body.Length];
            BitConverter.GetBytes(signature.Length).CopyTo(data, 0);
            signature.CopyTo(data, 4);
            body.CopyTo(data, 4 + signature.Length);
            return data;
        }
    }
}
