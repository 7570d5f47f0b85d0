using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Licensing
{
    internal partial class ActivationLicenseProvider : LicenseProvider
    {
        internal partial class BigNumber
        {
            private sealed partial class ModularMath
            {
                public static uint InverseModSmall(BigNumber value, uint modulus)
                {
                    uint a = modulus;
                    uint b = value % modulus;
                    uint coefficientA = 0u;
                    uint coefficientB = 1u;
                    while (b != 0u)
                    {
                        if (b == 1u) return coefficientB;
                        coefficientA += a / b * coefficientB;
                        a %= b;
                        if (a == 0u) break;
                        if (a == 1u) return modulus - coefficientA;
                        coefficientB += b / a * coefficientA;
                        b %= a;
                    }
                    return 0u;
                }

                public static BigNumber InverseModBig(BigNumber value, BigNumber modulus)
                {
                    if (modulus.olo == 1u) return (BigNumber)InverseModSmall(value, modulus.Mly[0]);
                    BigNumber[] coefficients = new BigNumber[] { (BigNumber)0, (BigNumber)1 };
                    BigNumber[] quotients = new BigNumber[2];
                    BigNumber[] remainders = new BigNumber[] { (BigNumber)0, (BigNumber)0 };
                    int step = 0;
                    BigNumber dividend = modulus;
                    BigNumber divisor = value;
                    VE reducer = new VE(modulus);
                    while (divisor != 0u)
                    {
                        if (step > 1)
                        {
                            BigNumber next = reducer.RlP(coefficients[0], coefficients[1] * quotients[0]);
                            coefficients[0] = coefficients[1];
                            coefficients[1] = next;
                        }
                        BigNumber[] division = ylE(dividend, divisor);
                        quotients[0] = quotients[1];
                        quotients[1] = division[0];
                        remainders[0] = remainders[1];
                        remainders[1] = division[1];
                        dividend = divisor;
                        divisor = division[1];
                        step++;
                    }
                    if (remainders[0] != 1u) throw new ArithmeticException(Utilities.eq(1600));
                    return reducer.RlP(coefficients[0], coefficients[1] * quotients[0]);
                }
            }
        }
        internal struct NativeRecord
        {
            public IntPtr handle;
            public int flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string path;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
            public string title;
            public uint size;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] digest;
            public int mode;
            public uint version;
            public uint reserved;
            public IntPtr baseAddress;
            public LicenseSlot head;
            public LicenseSlot tail;
            public LicenseSlot parent;
            public bool isLocked;
            public LicenseSlot left;
            public LicenseSlot right;
            public int depth;
            public int count;
        }
        [GeneratedCode("wsdl", "2.0.50727.42")]
        internal delegate void StatusChangedHandler(object sender, ActivateCompletedEventArgs e);
        internal struct LicenseKeyBlock
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string Key;
        }
        internal struct LicenseSlot
        {
            public IntPtr handle;
            public LicenseKeyBlock primaryKey;
            public LicenseKeyBlock secondaryKey;
            public int length;
        }
    }
}
