/*
 * Generates a fresh Ed25519 key pair for each instance so tests can make signatures that verify
 * against PublicKey. Sign builds a new signer on every call and signs the whole message in one
 * pass.
 */
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace QuaneTia.Core.Tests;

/// <summary>An Ed25519 key pair made by the test, to sign tokens and manifests.</summary>
internal sealed class TestSigning
{
    private readonly Ed25519PrivateKeyParameters _private;

    public TestSigning()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        _private = (Ed25519PrivateKeyParameters)pair.Private;
        // GetEncoded yields the raw 32-byte public key, the form a verifier takes as bytes.
        PublicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    public byte[] PublicKey { get; }

    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }
}
