/*
 * Exercises the shared encryption handler through its single instance: each test resets it, opens
 * a collections file at a fresh temporary path and checks defaults, reopening, string and profile
 * round trips, remote distribution, and rejection of wrong keys or damaged data. Plain vendor
 * files are built directly with a binary formatter, and foreign local files with a second
 * KeysHandler of other entropy. One test reaches internal marshaling helpers by reflection to
 * check fixed-size string fields.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using CyreZo;
using KeysLib;
using Xunit;

namespace Security.Tests
{
    // One class, so that no two tests use the singleton at once
    public class EncDecHandlerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own GUID path and
        /// files never collide.
        /// </summary>
        private readonly string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// InitializeHandler clears loaded collections, as the remote distribution test shows, so
        /// no state carries over between tests; bPlain true reads a plain vendor file.
        /// </summary>
        private static EncDecHandler open(string strPath, bool bPlain)
        {
            EncDecHandler.Instance.InitializeHandler();
            EncDecHandler.Instance.Open(strPath, bPlain);
            return EncDecHandler.Instance;
        }

        // A vendor's plain collections file
        private static void writePlainCollections(string strPath)
        {
            // Only the handler's key factory is used; the file gets just the public-use and
            // temp-data keys and an empty hashes collection.
            KeysHandler handler = EncDecHandler.Instance.Handler;
            KeysCollection keys = new KeysCollection();
            keys.Add(EncDecHandler.STR_KEY_FOR_PUBUSE, handler.CreateSymmKey(KeyAlgorithms.TripleDes, SizeOfKey.Key256Bits));
            keys.Add(EncDecHandler.STR_KEY_FOR_TEMP_DATA, handler.CreateSymmKey(KeyAlgorithms.TripleDes, SizeOfKey.Key256Bits));
            // Written unencrypted in the object-array layout split expects.
            using (FileStream stream = File.Create(strPath))
                new BinaryFormatter().Serialize(stream, new object[] { keys, new HashesCollection() });
        }

        [Fact]
        public void OpenWithoutFileMakesDefaultsAndWritesThemEncrypted()
        {
            EncDecHandler encDec = open(strPath, false);
            KeysCollection keys;
            HashesCollection hashes;

            Assert.True(encDec.IsOpen);
            // Opening a missing path must create the logs and app-data keys and a machine-ID hash
            // of 32 characters, the length CreateHash's hex MD5 has.
            Assert.True(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_LOGS));
            Assert.True(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_APPDATA));
            Assert.Equal(32, encDec.Handler.Hashes[EncDecHandler.STR_HASH_OF_MACHINEID].Length);
            // The file on disk must not load as plain collections, yet must load under the entropy
            // key with exactly two keys.
            Assert.ThrowsAny<Exception>(() => encDec.Handler.LoadLocalCollections(strPath, out keys, out hashes));
            encDec.Handler.LoadLocalEncryptedCollections(strPath, out keys, out hashes);
            Assert.Equal(2, keys.Count);
        }

        [Fact]
        public void ReopenReadsTheSameKeys()
        {
            // The second open must read the saved keys rather than make new ones, or the logs-key
            // cipher text would not decrypt.
            string strCipher = open(strPath, false).EncryptString(EncDecHandler.STR_KEY_FOR_LOGS, "log line", Encoding.UTF8);
            EncDecHandler.Instance.Close();

            Assert.Equal("log line", open(strPath, false).DecryptString(EncDecHandler.STR_KEY_FOR_LOGS, strCipher, Encoding.UTF8));
        }

        [Fact]
        public void PlainVendorFileBecomesLocalEncryptedCollections()
        {
            writePlainCollections(strPath);
            EncDecHandler encDec = open(strPath, true);
            // A plain vendor file is taken as it is: it has the temp-data key but none of the
            // defaults.
            Assert.True(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_TEMP_DATA));
            Assert.False(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_LOGS));
            string strCipher = encDec.EncryptString(EncDecHandler.STR_KEY_FOR_PUBUSE, "public", Encoding.UTF8);

            // Regenerating and reopening must drop the temp-data key, add the defaults and
            // machine-ID hash, and keep the public-use key, since earlier cipher text still has to
            // decrypt.
            encDec.GenerateLocalEncryptedCollections(strPath);
            encDec = open(strPath, false);

            Assert.False(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_TEMP_DATA));
            Assert.True(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_APPDATA));
            Assert.True(encDec.Handler.Hashes.Contains(EncDecHandler.STR_HASH_OF_MACHINEID));
            Assert.Equal("public", encDec.DecryptString(EncDecHandler.STR_KEY_FOR_PUBUSE, strCipher, Encoding.UTF8));
        }

        [Fact]
        public void EncryptAndDecryptStrings()
        {
            EncDecHandler encDec = open(strPath, false);
            // The overloads without a key name must use a key other than the logs key, so the same
            // text gives different cipher text.
            string strAppData = encDec.EncryptString("secret", Encoding.Unicode);
            string strLogs = encDec.EncryptString(EncDecHandler.STR_KEY_FOR_LOGS, "secret", Encoding.Unicode);

            Assert.NotEqual(strAppData, strLogs);
            Assert.Equal("secret", encDec.DecryptString(strAppData, Encoding.Unicode));
            Assert.Equal("secret", encDec.DecryptString(EncDecHandler.STR_KEY_FOR_LOGS, strLogs, Encoding.Unicode));
        }

        [Fact]
        public void SerializeAndDeserializeProfiles()
        {
            EncDecHandler encDec = open(strPath, false);

            // One profile under the default key and one under the logs key, each in its own file,
            // must come back equal.
            encDec.SerializeProfile(new[] { "user", "settings" }, strPath + ".appdata");
            encDec.SerializeProfile_CustomEncryption(EncDecHandler.STR_KEY_FOR_LOGS, 42, strPath + ".logs");

            Assert.Equal(new[] { "user", "settings" }, encDec.DeSerializeProfile(strPath + ".appdata"));
            Assert.Equal(42, encDec.DeSerializeProfile_CustomEncryption(EncDecHandler.STR_KEY_FOR_LOGS, strPath + ".logs"));
        }

        [Fact]
        public void RemoteDistributionReadsBackUnderThePublicKey()
        {
            // Right after a reset no collections are loaded, so generating a remote distribution
            // must fail with exactly this message.
            EncDecHandler.Instance.InitializeHandler();
            ApplicationException e = Assert.Throws<ApplicationException>(() => EncDecHandler.Instance.GenerateRemoteDistribution(strPath + ".remote"));
            Assert.Equal("Collections not loaded.", e.Message);

            writePlainCollections(strPath);
            EncDecHandler encDec = open(strPath, true);
            encDec.GenerateRemoteDistribution(strPath + ".remote");

            // The remote file must open under the public-use key and hold the vendor keys; under
            // the temp-data key the tag check must fail.
            object[] arrRemote = (object[])encDec.Handler.Deserialize(encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_PUBUSE], strPath + ".remote");
            Assert.True(((KeysCollection)arrRemote[0]).Contains(EncDecHandler.STR_KEY_FOR_TEMP_DATA));
            Assert.Throws<CryptographicException>(() => encDec.Handler.Deserialize(encDec.Handler.Keys[EncDecHandler.STR_KEY_FOR_TEMP_DATA], strPath + ".remote"));
        }

        [Fact]
        public void DecryptingUnderAnotherKeyOrDamagedTextFails()
        {
            EncDecHandler encDec = open(strPath, false);
            string strCipher = encDec.EncryptString("secret", Encoding.UTF8);
            char[] arrDamaged = strCipher.ToCharArray();
            // Swapping the first Base64 character between 'A' and 'B' changes the first cipher
            // byte, so the tag no longer matches.
            arrDamaged[0] = arrDamaged[0] == 'A' ? 'B' : 'A';

            // Valid text under the wrong key and damaged text under the right key must both throw
            // CryptographicException rather than return wrong text.
            Assert.Throws<CryptographicException>(() => encDec.DecryptString(EncDecHandler.STR_KEY_FOR_LOGS, strCipher, Encoding.UTF8));
            Assert.Throws<CryptographicException>(() => encDec.DecryptString(new string(arrDamaged), Encoding.UTF8));
        }

        [Fact]
        public void CollectionsOfAnotherMachineAreNotTaken()
        {
            // A handler with other entropy writes a file the shared handler cannot verify; opening
            // it must yield fresh defaults without the foreign key.
            KeysHandler other = new KeysHandler(Encoding.ASCII.GetBytes("OTHER-MACHINE"));
            KeysCollection keys = new KeysCollection();
            keys.Add("Foreign", other.CreateSymmKey(KeyAlgorithms.TripleDes, SizeOfKey.Key256Bits));
            other.SaveLocalEncryptedCollections(strPath, keys, new HashesCollection());

            EncDecHandler encDec = open(strPath, false);

            Assert.False(encDec.Handler.Keys.Contains("Foreign"));
            Assert.True(encDec.Handler.Keys.Contains(EncDecHandler.STR_KEY_FOR_APPDATA));
        }

        // Adapter fields are read as the machine ID's GetAdaptersInfo records give them
        [Fact]
        public void StringFieldsFilledToTheirSizeAreReadWithinThem()
        {
            Assembly security = typeof(EncDecHandler).Assembly;
            // Types and methods are found by name through reflection, so a rename breaks this test
            // only at run time.
            Type win32 = security.GetType("CyreZo.ECWin32Lib"), marshal = security.GetType("CyreZo.MarshalPtr");
            IntPtr ptrField = (IntPtr)win32.GetMethod("AllocateMemory").Invoke(null, new object[] { 32u });
            try
            {
                // The 32 ASCII bytes fill the buffer with no terminator; reading 16 from offset 0
                // must stop at 16 characters.
                Marshal.Copy(Encoding.ASCII.GetBytes("255.255.255.255.255.255.255.255."), 0, ptrField, 32);
                Assert.Equal("255.255.255.255.", marshal.GetMethod("getASCIIString").Invoke(null, new object[] { ptrField, 0, 16 }));
                // Sixteen characters take 32 bytes here, so the count of 16 must mean characters,
                // not bytes.
                Marshal.Copy(Encoding.Unicode.GetBytes("255.255.255.255."), 0, ptrField, 32);
                Assert.Equal("255.255.255.255.", marshal.GetMethod("getUnicodeString").Invoke(null, new object[] { ptrField, 0, 16 }));
            }
            finally
            {
                // Freed in finally so a failed assertion still releases the unmanaged buffer.
                win32.GetMethod("DeallocateMemory").Invoke(null, new object[] { ptrField });
            }
        }
    }
}
