/*
 * Stand-in for the CNG types that Vault calls (CngKey, ECDsaCng and their option types). Mono
 * leaves them unimplemented, so when the build is not on Windows this file is compiled in and
 * these types in the StudioDeck namespace take the place of System.Security.Cryptography's. The
 * P-256 work goes to BouncyCastle. Blobs keep the CNG layout: the magic and key length as two
 * little-endian 32-bit words, then X, Y and, in the private blob, D, 32 bytes each. SignData
 * returns the 64-byte r||s signature over the SHA-256 of the data.
 */
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace StudioDeck {
internal enum CngExportPolicies { None = 0, AllowPlaintextExport = 2 }
internal sealed class CngKeyCreationParameters { public CngExportPolicies ExportPolicy { get; set; } }
internal sealed class CngAlgorithm {
    public static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm(), Sha256 = new CngAlgorithm();
}
internal sealed class CngKeyBlobFormat {
    public static readonly CngKeyBlobFormat EccPrivateBlob = new CngKeyBlobFormat(0x32534345), EccPublicBlob = new CngKeyBlobFormat(0x31534345);
    public readonly uint Magic;
    private CngKeyBlobFormat(uint magic) { Magic = magic; }
}
internal sealed class CngKey : IDisposable {
    private static readonly X9ECParameters curve = NistNamedCurves.GetByName("P-256");
    internal static readonly ECDomainParameters Domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
    internal readonly ECPrivateKeyParameters Private;
    private CngKey(BigInteger d) { Private = new ECPrivateKeyParameters(d, Domain); }
    public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters) {
        var generator = new ECKeyPairGenerator(); generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
        return new CngKey(((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D);
    }
    public static CngKey Import(byte[] blob, CngKeyBlobFormat format) {
        Support.Check(format == CngKeyBlobFormat.EccPrivateBlob && blob.Length == 104 && BitConverter.ToUInt32(blob, 0) == format.Magic && BitConverter.ToUInt32(blob, 4) == 32);
        return new CngKey(new BigInteger(1, blob, 72, 32));
    }
    public byte[] Export(CngKeyBlobFormat format) {
        var q = Domain.G.Multiply(Private.D).Normalize();
        byte[] blob = Arrays.ConcatenateAll(BitConverter.GetBytes(format.Magic), BitConverter.GetBytes(32u), BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger()), BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger()));
        return format == CngKeyBlobFormat.EccPrivateBlob ? Arrays.Concatenate(blob, BigIntegers.AsUnsignedByteArray(32, Private.D)) : blob;
    }
    public void Dispose() { }
}
internal sealed class ECDsaCng : IDisposable {
    private readonly CngKey key;
    public ECDsaCng(CngKey key) { this.key = key; }
    public CngAlgorithm HashAlgorithm { get; set; }
    public byte[] SignData(byte[] data) {
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest())); signer.Init(true, key.Private);
        BigInteger[] rs = signer.GenerateSignature(Support.Hash(data));
        return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
    }
    public void Dispose() { }
}}
