/*
 * Holds one process-wide KeysHandler, seeded with the machine identifier as entropy, and manages
 * the key and hash collections it works with. Open loads the collections from a path, encrypted
 * first unless plain is requested, then plain as a fallback, and creates default keys and a
 * machine-id hash only when the loads fail and no temp-data key is present. Once open, the
 * serialize, deserialize, encrypt and decrypt methods pick a key by name and delegate to the
 * handler. Close clears everything and nulls the handler, so InitializeHandler must run before
 * Open works again. Most public methods lock the instance while they run.
 */
using System;
using System.Text;

using System.Threading;
using KeysLib;

namespace CyreZo
{
    public class EncDecHandler
    {
        /// <summary>
        /// Do not rename or remove any keys, or else it will break the application at run-time
        /// and will require TOTAL regeneration of all license & security collections!!!
        /// </summary>
        public const string STR_KEY_FOR_PUBUSE = "KeyForPubUse";
        public const string STR_KEY_FOR_LOGS = "KeyForLogs";
        public const string STR_KEY_FOR_APPDATA = "KeyForAppData";
        /// <summary>
        /// While this key is present in the loaded keys, Open skips creating defaults;
        /// GenerateLocalEncryptedCollections removes it before saving.
        /// </summary>
        public const string STR_KEY_FOR_TEMP_DATA = "KeyForTempUse";
        /// <summary>
        /// Name under which the MD5 hex hash of the machine identifier is kept in the hash
        /// collection.
        /// </summary>
        public const string STR_HASH_OF_MACHINEID = "HashOfMachineId";

        /// <summary>
        /// Built during type initialization; the constructor queries the machine identifier, so a
        /// failure there surfaces on first use of Instance as a TypeInitializationException.
        /// </summary>
        private static readonly EncDecHandler instance = new EncDecHandler();
        private KeysHandler handler;
        private bool opened;

        #region Singleton definition
        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static EncDecHandler()
        {
        }

        /// <summary>
        /// Collections stay unloaded and opened stays false until Open is called.
        /// </summary>
        private EncDecHandler()
        {
            handler = new KeysHandler(getEntropy());
            opened = false;
        }

        /// <summary>
        /// Rebuilds the handler with fresh entropy and marks it closed; needed after Close, which
        /// sets handler to null and would make Open fail on handler.Keys.
        /// </summary>
        public void InitializeHandler()
        {
            this.handler = new KeysHandler(this.getEntropy());
            this.opened = false;
        }

        /// <summary>
        /// Get singleton instance of EncDec
        /// </summary>
        public static EncDecHandler Instance
        {
            get { return instance; }
        }

        public KeysHandler Handler
        {
            get { return handler; }
        }

        public bool IsOpen
        {
            get { return opened; }
        }
        #endregion

        #region Private Getters
        // Determines what entropy to associate with the license handler
        private byte[] getEntropy()
        {
            byte[] arrBytes;
            
            try
            {
                // Entropy is the ASCII bytes of the uppercased machine identifier, e.g.
                // "10023-0A:1B:FF" gives 14 bytes; exceptions from GetMachineId reach the caller.
                arrBytes = System.Text.Encoding.ASCII.GetBytes(ECDevicesUtil.GetMachineId().ToUpper());
            }
            catch (Exception)
            {
                throw;
            }
            return arrBytes;
        }
        /// <summary>
        /// Builds a new collection holding only the log and app-data keys, both requested as
        /// TripleDes with Key256Bits; the public-use and temp-data keys are not part of it.
        /// </summary>
        private KeysCollection getDefaultKeys()
        {
            KeysCollection col = new KeysCollection();

            #region Keys Generation
            col.Add(STR_KEY_FOR_LOGS, handler.CreateSymmKey(KeyAlgorithms.TripleDes, SizeOfKey.Key256Bits));
            col.Add(STR_KEY_FOR_APPDATA, handler.CreateSymmKey(KeyAlgorithms.TripleDes, SizeOfKey.Key256Bits));
            #endregion

            return col;
        }

        private HashesCollection getDefaultHashValues()
        {
            HashesCollection col = new HashesCollection();

            #region Hashes generation
            // Hashes the machine identifier as returned, without the uppercasing used for the
            // entropy, and stores it as a hex string.
            col.Add(STR_HASH_OF_MACHINEID, handler.CreateHash(
                                            ECDevicesUtil.GetMachineId(),
                                            HashEncoding.HexString,
                                            HashAlgorithms.Md5,
                                            null)
                    );
            #endregion
            return col;
        }
        #endregion

        #region Local Keys Loading/Setting Routines
        /// <summary>
        /// Replaces the handler's collections with what is loaded from pathOfCollections; if the
        /// load throws, the assignments are skipped and the previous collections remain.
        /// </summary>
        private void loadDefaultCollections(string pathOfCollections, bool plain)
        {
            KeysCollection colKeys;
            HashesCollection colHashes;

            if (plain == false)
                handler.LoadLocalEncryptedCollections(pathOfCollections, out colKeys, out colHashes);
            else
                handler.LoadLocalCollections(pathOfCollections, out colKeys, out colHashes);

            handler.Keys = colKeys;
            handler.Hashes = colHashes;
        }
        #endregion

        #region Open & Close
        public void Open(string pathOfCollections, bool bPlain)
        {
            try
            {
                // Every locking method uses the instance itself as the lock, so Open, Close and
                // the crypto calls do not overlap.
                Monitor.Enter(this);
                // A second Open on an open instance does nothing, even with a different path.
                if (opened == false)
                {
                    bool bFailed = false;
                    /* Initialize the structures */
                    if (handler.Keys == null) handler.Keys = new KeysCollection();
                    // Empty collections are set first so the later Contains and Count checks work
                    // when every load throws.
                    if (handler.Hashes == null) handler.Hashes = new HashesCollection();

                    // Non-plain mode tries the encrypted collections first; plain mode skips that
                    // step by marking it failed so the plain load runs next.
                    if (bPlain == false)
                    {
                        try
                        {
                            loadDefaultCollections(pathOfCollections, false);
                        }
                        catch
                        {
                            bFailed = true;
                        }
                    }
                    else
                        bFailed = true;

                        #region Load Plain Local Collections
                    // Plain fallback; bFailed ends true only when this load throws too, e.g. when
                    // nothing can be read at the path in either form.
                    if (bFailed == true)
                    {
                        try
                        {
                            bFailed = false;
                            loadDefaultCollections(pathOfCollections, true);
                        }
                        catch (Exception)
                        {
                            bFailed = true;
                        }
                    }
                    #endregion

                    /* If no keys are present in my collection, create some as default keys */
                    if (handler.Keys.Contains(STR_KEY_FOR_TEMP_DATA) == false)
                    {
                        #region Creating default collection
                        // Defaults are made only when the loads failed; a successful load is kept
                        // as is, even if it lacks the log key.
                        if (bFailed == true)
                        {
                            if (handler.Keys.Contains(STR_KEY_FOR_LOGS) == false)
                            {
                                // An empty collection is replaced outright; otherwise each default
                                // entry is added to what is already there.
                                if (handler.Keys.Count == 0)
                                    handler.Keys = getDefaultKeys();
                                else
                                {
                                    KeysCollection tempCol = getDefaultKeys();
                                    foreach (string strKey in tempCol.Keys)
                                        handler.Keys.Add(strKey, tempCol[strKey]);
                                }
                            }

                            if (handler.Hashes.Contains(STR_HASH_OF_MACHINEID) == false)
                            {
                                if (handler.Hashes.Count == 0)
                                    handler.Hashes = getDefaultHashValues();
                                else
                                {
                                    HashesCollection tempCol = getDefaultHashValues();
                                    foreach (string strKey in tempCol.Keys)
                                        handler.Hashes.Add(strKey, tempCol[strKey]);
                                }
                            }

                            // Defaults are written back encrypted only in non-plain mode; in plain
                            // mode they live only in memory.
                            if (bPlain == false)
                                handler.SaveLocalEncryptedCollections(pathOfCollections, handler.Keys, handler.Hashes);
                            #endregion
                        }
                    }
                    // Marked open even when defaults had to be generated.
                    opened = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void Close()
        {
            try
            {
                Monitor.Enter(this);
                // Does nothing unless open; afterwards handler is null, so the crypto methods
                // return their empty results until InitializeHandler and Open run again.
                if (handler != null && opened == true)
                {
                    if (handler.Keys != null) handler.Keys.Clear();
                    if (handler.Hashes != null) handler.Hashes.Clear();
                    
                    handler.Keys = null;
                    handler.Hashes = null;

                    handler = null;

                    opened = false;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        #endregion 

        #region Encryption / Decryption Methods

        #region Key Distribution and Handling Methods
        /// <summary>
        /// Writes all keys and hashes to destinationPath, handing the public-use key to
        /// SaveRemoteCollections; the defaults built here do not include that key, so it has to be
        /// in the loaded collections or be added through Handler.
        /// </summary>
        public void GenerateRemoteDistribution(string destinationPath)
        {
            try
            {
                // After Close, opened is false, so this throws an ApplicationException.
                if (opened == false)
                    throw new ApplicationException("Collections not loaded.");

                handler.SaveRemoteCollections(handler.Keys, handler.Hashes, destinationPath, 
                                                handler.Keys[STR_KEY_FOR_PUBUSE]);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Swaps the temp-data key for freshly created log and app-data keys, merges a new
        /// machine-id hash and saves everything encrypted. It does not check opened but needs
        /// handler.Keys and handler.Hashes to be non-null, as they are after Open.
        /// </summary>
        public void GenerateLocalEncryptedCollections(string pathOfCollections)
        {
            try
            {
                Monitor.Enter(this);

                if (handler != null)
                {
                    #region Keys Generation
                    // The saved collections will not contain the temp-data key.
                    if (handler.Keys.Contains(STR_KEY_FOR_TEMP_DATA) == true)
                        handler.Keys.Remove(STR_KEY_FOR_TEMP_DATA);

                    KeysCollection col = getDefaultKeys();
                    foreach (string strKey in col.Keys)
                        handler.Keys.Add(strKey, col[strKey]);
                    #endregion

                    #region Hashes generation
                    HashesCollection hashCol;
                    // Same rule as in Open: an empty hash collection is replaced, otherwise the
                    // new entries are added.
                    if (handler.Hashes.Count == 0)
                        handler.Hashes = getDefaultHashValues();
                    else
                    {
                        hashCol = getDefaultHashValues();
                        foreach (string strKey in hashCol.Keys)
                            handler.Hashes.Add(strKey, hashCol[strKey]);
                    }
                    #endregion

                    handler.SaveLocalEncryptedCollections(pathOfCollections, handler.Keys, handler.Hashes);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        #endregion
        #region De/Cryptography
        #region De/Serialization
        /// <summary>
        /// Serializes objProfile to strPath with the app-data key; when not open it does nothing
        /// and reports nothing.
        /// </summary>
        public void SerializeProfile(object objProfile, string strPath)
        {
            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    handler.Serialize(handler.Keys[STR_KEY_FOR_APPDATA], objProfile, strPath);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Like SerializeProfile, but the key is looked up by the name strKey.
        /// </summary>
        public void SerializeProfile_CustomEncryption(string strKey, object objProfile, string strPath)
        {
            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    handler.Serialize(handler.Keys[strKey], objProfile, strPath);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Returns what the handler reads from strPath with the app-data key, or null when not
        /// open.
        /// </summary>
        public object DeSerializeProfile(string strPath)
        {
            object objToReturn = null;

            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    objToReturn = handler.Deserialize(handler.Keys[STR_KEY_FOR_APPDATA], strPath);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return objToReturn;
        }
        /// <summary>
        /// Like DeSerializeProfile, with the key looked up by strKey.
        /// </summary>
        public object DeSerializeProfile_CustomEncryption(string strKey, string strPath)
        {
            object objToReturn = null;

            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    objToReturn = handler.Deserialize(handler.Keys[strKey], strPath);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return objToReturn;
        }
        #endregion

        #region Encryption / Decryption Methods
        /// <summary>
        /// Encrypts strData with the app-data key, passing encoding through to the handler; returns
        /// String.Empty when not open.
        /// </summary>
        public string EncryptString(string strData, Encoding encoding)
        {
            string strToReturn = String.Empty;

            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    strToReturn = handler.Encrypt(handler.Keys[STR_KEY_FOR_APPDATA], strData, encoding);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return strToReturn;
        }
        /// <summary>
        /// Key-name overload; the overload without a key name is the same as passing
        /// STR_KEY_FOR_APPDATA.
        /// </summary>
        public string EncryptString(string strKey, string strData, Encoding encoding)
        {
            string strToReturn = String.Empty;

            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    strToReturn = handler.Encrypt(handler.Keys[strKey], strData, encoding);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return strToReturn;
        }
        /// <summary>
        /// Decrypts with the app-data key; String.Empty is also the result when not open, so an
        /// empty result alone does not show whether decryption ran.
        /// </summary>
        public string DecryptString(string strData, Encoding encoding)
        {
            string strToReturn = String.Empty;

            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    strToReturn = handler.Decrypt(handler.Keys[STR_KEY_FOR_APPDATA], strData, encoding);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return strToReturn;
        }
        /// <summary>
        /// Key-name overload of DecryptString.
        /// </summary>
        public string DecryptString(string strKey, string strData, Encoding encoding)
        {
            string strToReturn = String.Empty;

            try
            {
                Monitor.Enter(this);
                if (handler != null && this.opened == true)
                    strToReturn = handler.Decrypt(handler.Keys[strKey], strData, encoding);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Monitor.Exit(this);
            }
            return strToReturn;
        }
        #endregion
        #endregion
        #endregion
    }
}
