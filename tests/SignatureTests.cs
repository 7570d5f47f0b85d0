/*
 * Tests CustomRsa and the parsing of signed licence replies. A 2048-bit key made once serves as
 * the test key pair. The two transforms must undo each other and must refuse input of the wrong
 * length, or input not below the modulus. A SHA-256 PKCS#1 signature must verify through the
 * public half only, and IsValidResponse and Parse must refuse every malformed or unsigned blob.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Provider = Licensing.ActivationLicenseProvider;

namespace BELTENIA.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// Generated once per run, so each test uses a new key, and values tied to one key never
        /// appear as fixed data.
        /// </summary>
        private static readonly RSAParameters TestKey = new RSACryptoServiceProvider(2048).ExportParameters(true);

        private static Provider.CustomRsa Imported(bool includePrivate)
        {
            Provider.CustomRsa rsa = new Provider.CustomRsa();
            RSAParameters parameters = TestKey;
            if (!includePrivate)
                parameters = new RSAParameters { Modulus = TestKey.Modulus, Exponent = TestKey.Exponent };
            rsa.ImportParameters(parameters);
            return rsa;
        }

        private static bool Verifies(byte[] body, byte[] signature)
        {
            RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(Imported(false));
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter.VerifySignature(SHA256.Create().ComputeHash(body), signature);
        }

        [Fact]
        public void TheTransformsUndoEachOtherAndRefuseInputOfTheWrongLengthOrNotBelowTheModulus()
        {
            Provider.CustomRsa rsa = Imported(true);
            byte[] value = new byte[256];
            new Random(7).NextBytes(value);
            // A 2048-bit modulus has a top byte of at least 0x80, so a leading 0x01 keeps the
            // 256-byte value below it.
            value[0] = 0x01;

            byte[] transformed = rsa.PublicTransform(value);
            Assert.Equal(256, transformed.Length);
            Assert.NotEqual(value, transformed);
            Assert.Equal(value, rsa.PrivateTransform(transformed));

            // 255 and 257 bytes are refused for their length. The modulus itself has the right
            // length but is not below itself.
            Assert.Throws<ArgumentException>(() => rsa.PublicTransform(new byte[255]));
            Assert.Throws<ArgumentException>(() => rsa.PrivateTransform(new byte[257]));
            Assert.Throws<ArgumentException>(() => rsa.PublicTransform(TestKey.Modulus));
        }

        [Fact]
        public void ASha256SignatureVerifiesThroughCustomRsaUntilOneByteOfBodyOrSignatureChanges()
        {
            byte[] body = Encoding.UTF8.GetBytes("pa=\npw=1\nIsEvaluation=true");
            RSACryptoServiceProvider signer = new RSACryptoServiceProvider();
            signer.ImportParameters(TestKey);
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(signer);
            formatter.SetHashAlgorithm("SHA256");
            byte[] signature = formatter.CreateSignature(SHA256.Create().ComputeHash(body));

            Assert.True(Verifies(body, signature));

            byte[] changedBody = (byte[])body.Clone();
            // Flipping a single bit of the body, or of the signature's last byte, is enough to
            // stop verification.
            changedBody[3] ^= 1;
            Assert.False(Verifies(changedBody, signature));

            byte[] changedSignature = (byte[])signature.Clone();
            changedSignature[signature.Length - 1] ^= 1;
            Assert.False(Verifies(body, changedSignature));
        }

        [Fact]
        public void IsValidResponseAndParseRefuseGarbageTruncatedAndUnsignedInput()
        {
            byte[] garbage = new byte[300];
            new Random(11).NextBytes(garbage);
            byte[] unsigned = Stores.Signed(new byte[256], Encoding.UTF8.GetBytes("pa=http://localhost/"));
            byte[] truncated = new byte[100];
            Array.Copy(unsigned, truncated, truncated.Length);

            // The cases are empty input, two bytes, random bytes, the first 100 bytes of a record,
            // a zero signature, and an empty signature with an 8-byte body. Each is refused both
            // as raw bytes and in Base64.
            foreach (byte[] data in new[] { new byte[0], new byte[] { 1, 2 }, garbage, truncated, unsigned, Stores.Signed(new byte[0], new byte[8]) })
            {
                Assert.False(Provider.LicenseRequest.IsValidResponse(data));
                Assert.Null(Provider.LicenseRequest.Parse(Convert.ToBase64String(data)));
            }
            // Text that is not Base64, and null, give null rather than an exception.
            Assert.Null(Provider.LicenseRequest.Parse("not Base64 text!"));
            Assert.Null(Provider.LicenseRequest.Parse(null));
        }
    }
}
