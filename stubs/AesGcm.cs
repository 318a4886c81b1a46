// Stand-in for .NET Core's System.Security.Cryptography.AesGcm, absent from net48: hands the work to BouncyCastle's GCM.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Runs AES-GCM through BouncyCastle, which keeps ciphertext and tag in one buffer that Encrypt
/// splits and Decrypt rebuilds; unlike .NET's AesGcm, this stub does not itself check key, tag or
/// nonce sizes.
/// </summary>
internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input); tag.CopyTo(input.AsSpan(ciphertext.Length));
        try { Run(false, nonce, input, associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag."); }
    }

    byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose() { }
}
