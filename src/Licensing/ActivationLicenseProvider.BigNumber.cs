using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Numerics;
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
                    if (remainders[0] != 1u) throw new ArithmeticException(Utilities.GetString(1600));
                    return reducer.RlP(coefficients[0], coefficients[1] * quotients[0]);
                }
            }
        }
        /// <summary>
        /// A non-negative integer. Mly holds its little-endian 32-bit words and olo the count of
        /// them in use, at least 1.
        /// </summary>
        internal partial class BigNumber
        {
            internal uint[] Mly;
            internal uint olo;
            private readonly BigInteger number;

            private BigNumber(BigInteger number)
            {
                this.number = number;
                byte[] bytes = number.ToByteArray();
                Mly = new uint[(bytes.Length + 3) / 4];
                for (int i = 0; i < bytes.Length; i++) Mly[i / 4] |= (uint)bytes[i] << (8 * (i % 4));
                olo = (uint)Mly.Length;
                while (olo > 1u && Mly[olo - 1] == 0u) olo--;
            }

            public BigNumber(byte[] bigEndian) : this(FromBigEndian(bigEndian)) { }

            private static BigInteger FromBigEndian(byte[] bigEndian)
            {
                byte[] littleEndian = new byte[bigEndian.Length + 1];
                for (int i = 0; i < bigEndian.Length; i++) littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
                return new BigInteger(littleEndian);
            }

            public static explicit operator BigNumber(uint value) { return new BigNumber(new BigInteger(value)); }

            public byte[] ToByteArray()
            {
                byte[] littleEndian = number.ToByteArray();
                int length = littleEndian.Length;
                while (length > 0 && littleEndian[length - 1] == 0) length--;
                byte[] bigEndian = new byte[length];
                for (int i = 0; i < length; i++) bigEndian[i] = littleEndian[length - 1 - i];
                return bigEndian;
            }

            public BigNumber ModPow(BigNumber exponent, BigNumber modulus) { return new BigNumber(BigInteger.ModPow(number, exponent.number, modulus.number)); }

            public static uint operator %(BigNumber value, uint modulus) { return (uint)(value.number % modulus); }
            public static BigNumber operator *(BigNumber left, BigNumber right) { return new BigNumber(left.number * right.number); }
            public static bool operator >=(BigNumber left, BigNumber right) { return left.number >= right.number; }
            public static bool operator <=(BigNumber left, BigNumber right) { return left.number <= right.number; }
            public static bool operator ==(BigNumber left, uint right) { return left.number == right; }
            public static bool operator !=(BigNumber left, uint right) { return left.number != right; }

            /// <summary>Returns { quotient, remainder }.</summary>
            public static BigNumber[] ylE(BigNumber dividend, BigNumber divisor)
            {
                BigInteger remainder;
                BigInteger quotient = BigInteger.DivRem(dividend.number, divisor.number, out remainder);
                return new BigNumber[] { new BigNumber(quotient), new BigNumber(remainder) };
            }

            /// <summary>Subtraction modulo a fixed modulus.</summary>
            internal sealed class VE
            {
                private BigNumber modulus;
                public VE(BigNumber modulus) { this.modulus = modulus; }
                public BigNumber RlP(BigNumber left, BigNumber right)
                {
                    BigInteger difference = (left.number - right.number) % modulus.number;
                    if (difference.Sign < 0) difference += modulus.number;
                    return new BigNumber(difference);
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
