/*
 * Encrypts and decrypts pool data with a key taken from a hash that is fixed at construction. That
 * hash is the base pool's hash, a caller-supplied array, or the SHA-256 of text read from a file.
 * The overridden GetHash hands this stored hash to each protect and unprotect method, and each
 * method slices it into key and IV bytes. Protect and Unprotect use Triple DES in ECB mode, with
 * the key length chosen by IsVersion32. The MultiPlattform pair use the XTEA provider from
 * Microsoft.SPOT.Cryptography. Data can only be read back by the matching method with the same
 * hash and IsVersion32 setting.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Points
{
    /// <summary>
    /// Provides services for protecting and unprotection data on the creator of the deployment
    /// </summary>
    public class SdCardPool : PoolBase
    {
        /// <summary>
        /// Set once by a constructor and returned by GetHash. All four cipher methods take their
        /// key and IV from it, so replacing it makes data protected earlier unreadable.
        /// </summary>
        private byte[] _SDCardhash;
        /// <summary>
        /// Default value is version 64
        /// </summary>
        public bool IsVersion32 = false;
        /// <summary>
        /// Constructor using the hash of the base pool
        /// </summary>
        public SdCardPool()
            : base()
        {
            // Calls PoolBase's own GetHash rather than the override below, because the override
            // would only return this still-unset field.
            _SDCardhash = base.GetHash();
            // Default location of the points file, which SetFileName can replace.
            PointsFilename = @"\SDCard\TPoints.rssp";
        }

        /// <summary>
        /// Constructor needs the path to the CID
        /// </summary>
        /// <param name="pathToCid">filename of the CID ... this is only a workaround of a bug it was own by CE 
        /// and ONLY READ in DIRECT MODE also not with RemoteAPI </param>
        public SdCardPool(string pathToCid)
        {
            PointsFilename = @"\SDCard\TPoints.rssp";
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                String pw;
                try
                {
                    // The whole file is read as text. A missing or unreadable file throws here and
                    // ends in the catch, which falls back to the base hash.
                    pw = File.ReadAllText(pathToCid);
                    // Text longer than 32 characters is cut to its first 32, so a 40-character
                    // file keeps characters 0 to 31. Shorter text that lacks "069" is hashed as
                    // read.
                    if (pw.Length > 32)
                    {
                        pw = pw.Substring(0, 32);
                    }
                    else if (pw.Contains("069"))
                    {
                        var IDString = pw.Trim().ToLower().Replace(':', '9');
                        // After trimming, lowercasing and turning each ':' into '9', characters 1
                        // to 16 are placed before characters 0 to 15, which always gives 32
                        // characters. Text shorter than 17 characters after trimming makes
                        // Substring throw, and the constructor ends in the catch.
                        pw = IDString.Substring(1, 16) + IDString.Substring(0, 16);
                    }
                    // The text is turned into bytes by HexString2Bytes and then hashed with
                    // SHA-256, so the stored hash is 32 bytes whatever the text length was.
                    _SDCardhash = sha256.ComputeHash(Model.Compatibility.ConvertMfc.HexString2Bytes(pw));
                    
                }
                catch (Exception x)
                {
                    Console.WriteLine(@"Pool: SdCardPool(string pathToCid) :: ERROR:: b CID.sys invalid => " + pathToCid + " error=" + x.Message);
                    // Any failure, including text that HexString2Bytes rejects, is only written to
                    // the console, and the base pool's hash is used instead.
                    _SDCardhash = base.GetHash();
                }
            }
        }
        /// <summary>
        /// Constructor from HASH value
        /// </summary>
        /// <param name="hash">32Byte Hash</param>
        public SdCardPool(byte[] hash):base()
        {
            // The array is stored as given, not copied. The Triple DES path reads up to 24 bytes
            // of it, and the XTEA path reads up to index 30.
            _SDCardhash = hash;
            PointsFilename = @"\SDCard\TPoints.rssp";
        }

        /// <summary>
        /// Change the File name from the default SDCard\TPoints.rssp
        /// </summary>
        /// <param name="fileName">New File name</param>
        public void SetFileName(string fileName)
        {
            // Changes only where the points are stored; the hash, and therefore the key, stay the
            // same.
            PointsFilename = fileName;
        }
        /// <summary>
        /// Protect data with 3DES and Mode ECB
        /// </summary>
        /// <param name="data">Plain data</param>
        /// <returns>Protected data</returns>
        protected override byte[] Protect(byte[] data)
        {
            try
            {
                byte[] hash = GetHash();
                if (data == null || data.Length == 0)
                {
                    LogMfc.Debug(@"SdCardPool.Protect() : data is null or 0 length");
                    return null;
                }
                if (hash == null || hash.Length == 0)
                {
                    LogMfc.Debug(@"SdCardPool.Protect() : hash is null or 0 length");
                    return null;
                }
                byte[] key;
                byte[] iv;
                // For a 32-byte hash with IsVersion32 false, the key is bytes 0 to 23 and the IV
                // is bytes 24 to 31. With IsVersion32 true, the key is bytes 0 to 15 and the IV is
                // bytes 16 to 31.
                if (IsVersion32)
                {
                    key = ArrayExt.CopyFromByteArray(hash, 0, 16);
                    iv = ArrayExt.CopyFromByteArray(hash, hash.Length - 16, 16);
                }
                else
                {
                    key = ArrayExt.CopyFromByteArray(hash, 0, 24);
                    iv = ArrayExt.CopyFromByteArray(hash, hash.Length - 8, 8);
                }
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
                // ECB encrypts each 8-byte block separately, using the key alone.
                des.Mode = CipherMode.ECB;
                // The capacity is only a starting size; padding can make the ciphertext up to one
                // block longer than the data.
                using (MemoryStream ms = new MemoryStream(data.Length))
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                        // FlushFinalBlock writes the padded last block, so the array must be read
                        // after this call or the final block is lost.
                        cs.FlushFinalBlock();
                        byte[] endcodedPoints = ms.ToArray();
                        cs.Close();
                        return endcodedPoints;
                    }
                }

            }
            catch (CryptographicException ce)
            {
                // Only cryptographic failures are turned into a logged null result; any other
                // exception reaches the caller.
                LogMfc.Debug(@"SdCardPool.Protect() :" + ce.Message);
                return null;
            }
        }
        /// <summary>
        /// Protect data with XTEA
        /// </summary>
        /// <param name="data">Plain data</param>
        /// <returns>Protected data</returns>
        protected override byte[] ProtectMultiPlattform(byte[] data)
        {
            try
            {
                byte[] hash = GetHash();
                if (data == null || data.Length == 0)
                {
                    LogMfc.Debug(@"SdCardPool.Protect() : data is null or 0 length");
                    return null;
                }
                if (hash == null || hash.Length == 0)
                {
                    LogMfc.Debug(@"SdCardPool.Protect() : hash is null or 0 length");
                    return null;
                }
                byte[] key;
                byte[] iv;

                key = ArrayExt.CopyFromByteArray(hash, 0, 16);
                // The key is bytes 0 to 15 and the IV is the 16 bytes starting at index 15. Byte
                // 15 therefore belongs to both, and byte 31 to neither.
                iv = ArrayExt.CopyFromByteArray(hash, 15, 16);
                Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm XTEAProv = new Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm(key);
                return XTEAProv.Encrypt(data, 0, data.Length, iv);

            }
            catch (CryptographicException ce)
            {
                LogMfc.Debug(@"SdCardPool.ProtectMultiPlattform() :");
                LogMfc.Debug(ce.ToString());
                return null;
            }
        }
        /// <summary>
        /// Unprotect data with 3DES and Mode ECB
        /// </summary>
        /// <param name="data">Protected data</param>
        /// <returns>Plain data</returns>
        protected override byte[] Unprotect(byte[] data)
        {
            try
            {
                byte[] hash = GetHash();
                // Unlike the other methods, this one only returns early when the hash is null.
                if (hash == null)
                {
                    return null;
                }
                byte[] key;
                byte[] iv;
                if (IsVersion32)
                {
                    key = ArrayExt.CopyFromByteArray(hash, 0, 16);
                    iv = ArrayExt.CopyFromByteArray(hash, hash.Length - 16, 16);
                }
                else
                {
                    key = ArrayExt.CopyFromByteArray(hash, 0, 24);
                    iv = ArrayExt.CopyFromByteArray(hash, hash.Length - 8, 8);
                }
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
                des.Mode = CipherMode.ECB;
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, iv), CryptoStreamMode.Write);
                cs.Write(data, 0, data.Length);
                // If the key or the IsVersion32 setting differs from the one used to protect the
                // data, removing the padding normally fails here with a CryptographicException,
                // and the method returns null.
                cs.FlushFinalBlock();
                cs.Close();
                // MemoryStream.ToArray still returns the contents after the CryptoStream has
                // closed the stream.
                return ms.ToArray();
            }
            catch (CryptographicException ce)
            {
                LogMfc.Debug(@"SdCardPool.Unprotect() :" + ce.Message);
                return null;
            }
        }
        /// <summary>
        /// Unprotect data with XTEA
        /// </summary>
        /// <param name="data">Protected data</param>
        /// <returns>Plain data</returns>
        protected override byte[] UnprotectMultiPlattform(byte[] data)
        {
            try
            {
                byte[] hash = GetHash();
                if (data == null || data.Length == 0)
                {
                    LogMfc.Debug(@"SdCardPool.UnprotectMultiPlattform() : data is null or 0 length");
                    return null;
                }
                if (hash == null || hash.Length == 0)
                {
                    LogMfc.Debug(@"SdCardPool.UnprotectMultiPlattform() : hash is null or 0 length");
                    return null;
                }
                byte[] key;
                byte[] iv;

                key = ArrayExt.CopyFromByteArray(hash, 0, 16);
                // Uses the same slicing as ProtectMultiPlattform, so decryption uses the same key
                // and IV that encryption used.
                iv = ArrayExt.CopyFromByteArray(hash, 15, 16);
                Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm XTEAProv = new Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm(key);
                return XTEAProv.Decrypt(data, 0, data.Length, iv);

            }
            catch (CryptographicException ce)
            {
                LogMfc.Debug(@"SdCardPool.UnprotectMultiPlattform() :");
                LogMfc.Debug(ce.ToString());
                return null;
            }
        }
        /// <summary>
        /// Get the HASH from the SdCardPool constructor
        /// </summary>
        /// <returns>Hash</returns>
        public override byte[] GetHash()
        {
            // Base-class code that calls GetHash through this override gets this pool's hash, not
            // PoolBase's.
            return _SDCardhash;
        }

 
    }
}
