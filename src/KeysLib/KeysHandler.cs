/*
 * Every encryption path ends in the private encrypt and decrypt pair: Triple DES under the key's
 * material, then an HMAC-SHA256 of the cipher text under that same material, checked before any
 * decryption. Strings reach that pair through the given encoding and Base64, and objects through a
 * binary formatter over a memory stream and then a file. The entropy key is fixed at construction,
 * so only a handler built from the same entropy bytes can read a local encrypted file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace KeysLib
{
    /* Creates keys and hashes, encrypts data under a key, and keeps the collections of
     * keys and hashes in a file: plain, encrypted under a key derived from the entropy
     * (local), or encrypted under a given key (remote). A collections file holds
     * new object[] { KeysCollection, HashesCollection } written with a BinaryFormatter.
     */
    public class KeysHandler
    {
        /// <summary>
        /// The byte size of an HMAC-SHA256 tag: the last 32 bytes of any encrypted blob are the tag
        /// and the rest is cipher text.
        /// </summary>
        private const int MAC_LENGTH = 32;
        private SymmetricKey keyOfEntropy;

        public KeysHandler(byte[] arrEntropy)
        {
            // SHA-256 turns entropy of any length into exactly 32 bytes, which CreateAlgorithm
            // splits into a 24-byte key and an 8-byte IV, so equal entropy always yields the same
            // key.
            using (SHA256 sha = SHA256.Create())
                keyOfEntropy = new SymmetricKey(KeyAlgorithms.TripleDes, sha.ComputeHash(arrEntropy));
        }

        /// <summary>
        /// Nothing in this class reads or sets these; the loaders return collections through out
        /// parameters and the caller stores them here.
        /// </summary>
        public KeysCollection Keys { get; set; }
        public HashesCollection Hashes { get; set; }

        #region Keys & Hashes
        public SymmetricKey CreateSymmKey(KeyAlgorithms algorithm, SizeOfKey size)
        {
            // Key256Bits is 256, so 256 / 8 gives 32 random bytes: the first 24 become the Triple
            // DES key and the next 8 the IV.
            byte[] arrMaterial = new byte[(int)size / 8];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(arrMaterial);
            return new SymmetricKey(algorithm, arrMaterial);
        }

        // HashEncoding.HexString and HashAlgorithms.Md5 are the only ones
        public string CreateHash(string strData, HashEncoding encoding, HashAlgorithms algorithm, string strSalt)
        {
            // The salt is appended before UTF-8 encoding; the 16-byte digest becomes 32 uppercase
            // hex characters once the dashes are removed, e.g. "AB-01-..." turns into "AB01...".
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(strData + strSalt))).Replace("-", "");
        }
        #endregion

        #region Encryption / Decryption
        public string Encrypt(SymmetricKey key, string strText, Encoding encoding)
        {
            // For a 5-byte input, padding gives 8 bytes of cipher text, the tag adds 32 to make
            // 40, and Base64 writes 40 bytes as 56 characters.
            return Convert.ToBase64String(encrypt(key, encoding.GetBytes(strText)));
        }

        public string Decrypt(SymmetricKey key, string strCipherText, Encoding encoding)
        {
            // Altered bytes or a wrong key fail the tag check in decrypt and throw
            // CryptographicException before the encoding is applied.
            return encoding.GetString(decrypt(key, Convert.FromBase64String(strCipherText)));
        }

        public void Serialize(SymmetricKey key, object obj, string strPath)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, obj);
                // The whole serialized object is encrypted as one block, so the file is cipher
                // text followed by a 32-byte tag.
                File.WriteAllBytes(strPath, encrypt(key, stream.ToArray()));
            }
        }

        public object Deserialize(SymmetricKey key, string strPath)
        {
            // The tag is checked before the formatter sees any byte, so a file written under
            // another key throws CryptographicException instead of being deserialized.
            using (MemoryStream stream = new MemoryStream(decrypt(key, File.ReadAllBytes(strPath))))
                return new BinaryFormatter().Deserialize(stream);
        }

        // The cipher text, then its HMAC, so that a wrong key or damaged data is refused
        private static byte[] encrypt(SymmetricKey key, byte[] arrData)
        {
            using (SymmetricAlgorithm alg = key.CreateAlgorithm())
            using (HMACSHA256 hmac = new HMACSHA256(key.Material))
            {
                // The tag covers the cipher text, so decrypt can verify it without decrypting
                // first.
                byte[] arrCipher = alg.CreateEncryptor().TransformFinalBlock(arrData, 0, arrData.Length);
                return arrCipher.Concat(hmac.ComputeHash(arrCipher)).ToArray();
            }
        }

        private static byte[] decrypt(SymmetricKey key, byte[] arrData)
        {
            // Everything but the last 32 bytes is cipher text; e.g. a 40-byte blob gives 8 bytes
            // of cipher text and a 32-byte tag.
            int iCipherLength = arrData.Length - MAC_LENGTH;

            using (SymmetricAlgorithm alg = key.CreateAlgorithm())
            using (HMACSHA256 hmac = new HMACSHA256(key.Material))
            {
                // The tag is recomputed over the cipher text and compared byte by byte with the
                // stored one; decryption runs only on a match.
                if (!hmac.ComputeHash(arrData, 0, iCipherLength).SequenceEqual(arrData.Skip(iCipherLength)))
                    throw new CryptographicException("Wrong key or damaged data.");
                return alg.CreateDecryptor().TransformFinalBlock(arrData, 0, iCipherLength);
            }
        }
        #endregion

        #region Collections
        public void LoadLocalCollections(string strPath, out KeysCollection keys, out HashesCollection hashes)
        {
            // A plain file carries no tag, so an encrypted file read here fails inside the
            // formatter rather than with CryptographicException.
            using (FileStream stream = File.OpenRead(strPath))
                split(new BinaryFormatter().Deserialize(stream), out keys, out hashes);
        }

        public void LoadLocalEncryptedCollections(string strPath, out KeysCollection keys, out HashesCollection hashes)
        {
            // Only a handler built from the same entropy bytes passes the tag check here; any
            // other entropy key throws.
            split(Deserialize(keyOfEntropy, strPath), out keys, out hashes);
        }

        public void SaveLocalEncryptedCollections(string strPath, KeysCollection keys, HashesCollection hashes)
        {
            // A local encrypted file is a remote file written under the entropy key, so both share
            // one format; note the path comes first here but third there.
            SaveRemoteCollections(keys, hashes, strPath, keyOfEntropy);
        }

        public void SaveRemoteCollections(KeysCollection keys, HashesCollection hashes, string strDestinationPath, SymmetricKey key)
        {
            // Keys first and hashes second, the order split reads back.
            Serialize(key, new object[] { keys, hashes }, strDestinationPath);
        }

        private static void split(object objCollections, out KeysCollection keys, out HashesCollection hashes)
        {
            // Anything other than an object array with the keys at index 0 and the hashes at index
            // 1 fails on these casts or indexes.
            object[] arrCollections = (object[])objCollections;

            keys = (KeysCollection)arrCollections[0];
            hashes = (HashesCollection)arrCollections[1];
        }
        #endregion
    }
}
