using System;
using System.Security.Cryptography;
using System.Text;

namespace ALIVE.Core.Protocol
{
    /// <summary>The SHA-256 framing for manifest v2 attestation.</summary>
    /// <remarks>
    /// Client and server compute digests through this one implementation so they cannot desync.
    /// </remarks>
    public static class AttestationDigest
    {
        /// <summary>Manifest v2: response_i = SHA-256(serverNonce || fileBytes_i).</summary>
        public const byte SpecNonceThenFile = 1;

        /// <summary>response_i for one file: SHA-256(serverNonce || fileBytes). Zero-length
        /// files are legal and hash the nonce bytes alone. Returns an owned digest.</summary>
        /// <exception cref="ArgumentNullException">
        /// Null serverNonce or fileBytes is a caller bug, never a network condition.
        /// </exception>
        public static ByteString Response(ByteString serverNonce, byte[] fileBytes)
        {
            // Both checks run before the hasher is created, so a null argument throws without
            // starting SHA-256.
            if (serverNonce == null) throw new ArgumentNullException(nameof(serverNonce));
            if (fileBytes == null) throw new ArgumentNullException(nameof(fileBytes));

            // No combined buffer: a large file and the nonce never share one array.
            using SHA256 hasher = SHA256.Create();
            // Nonce first, then the file. Swapping them gives a different digest, and the other
            // side would no longer match.
            hasher.TransformBlock(serverNonce.Raw, 0, serverNonce.Length, null, 0);
            // TransformFinalBlock must run even for a zero-length file, because the hash is
            // available only after it.
            hasher.TransformFinalBlock(fileBytes, 0, fileBytes.Length);
            return ByteString.Own(hasher.Hash);
        }

        /// <summary>SHA-256 over the per-file responses concatenated in the given order, with no
        /// extra framing. Both sides must pass the responses in the same order.</summary>
        public static ByteString Combined(System.Collections.Generic.IReadOnlyList<ByteString> responses)
        {
            if (responses == null) throw new ArgumentNullException(nameof(responses));

            // Build the exact ordered buffer once, then hash once.
            var buffer = new WireWriter(256);
            // Example: three responses of 32 bytes each hash a 96-byte buffer. An empty list
            // hashes zero bytes rather than throwing.
            foreach (ByteString responseDigest in responses) buffer.WriteRaw(responseDigest);
            return Sha256(buffer.ToArray());
        }

        /// <summary>SHA-256 over, per plugin in the given order: id and version (UTF-8, each
        /// followed by a NUL byte), then the file hash as received.</summary>
        public static ByteString PluginSet(System.Collections.Generic.IReadOnlyList<Messages.PluginReport> plugins)
        {
            if (plugins == null) throw new ArgumentNullException(nameof(plugins));
            var buffer = new WireWriter(256);
            foreach (Messages.PluginReport plugin in plugins)
            {
                // Example: id "ab" with version "1" writes 61 62 00 31 00 before the hash. The NUL
                // after each string keeps "ab"+"c" apart from "a"+"bc".
                buffer.WriteRaw(ByteString.Own(Encoding.UTF8.GetBytes(plugin.PluginId))); buffer.WriteU8(0);
                buffer.WriteRaw(ByteString.Own(Encoding.UTF8.GetBytes(plugin.Version))); buffer.WriteU8(0);
                // The file hash is written raw, with no length or terminator after it.
                buffer.WriteRaw(plugin.FileHash);
            }
            return Sha256(buffer.ToArray());
        }

        private static ByteString Sha256(byte[] data)
        {
            using SHA256 hasher = SHA256.Create();
            return ByteString.Own(hasher.ComputeHash(data));
        }
    }
}
