/*
 * Recovers plaintext from Base64 data that was RSA-encrypted with a matching private key, using
 * one of two embedded public keys, and RSA-encrypts strings with a key given in XML form. Decrypt
 * and Decrypt_botao differ only in the key they read. Each one strips whitespace, Base64-decodes
 * the input and the key, slices the modulus and exponent out of the key bytes at fixed positions,
 * and feeds the data to ProcessData in 128-byte blocks. RSAEncrypt uses the platform RSA provider
 * instead of BouncyCastle and does not split its input.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;

namespace EVNOLIO
{
    /// 沿用非中心填开数据加密算法
    internal class CryptoUtils
    {
        /// <summary>
        /// Serves both as the number of modulus bytes copied from the key and as the chunk size
        /// ProcessData reads, so it must match the key size.
        /// </summary>
        private const int MAX_DECRYPT_BLOCK = 128;

        /// <summary>
        /// Decrypt takes the modulus and exponent from this key's decoded bytes by position,
        /// without parsing the key's structure.
        /// </summary>
        private const string PUBLICKEY = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC4aV+tIB3orsVl6AKp1pJtrJjBsDr3VNxZ8vvNbe4ow90/br14dhcEKTXrXhzYuQ5PTrzKvyVkgkg/5p3qh85ZHanpuPPUr8Cb3pokjJcv/6FL/9s3wvf73TRed9AFuZuRLW6h6YoBCpHlvMQlBDIZyHKiaYJptwG9lg+Yv58LGwIDAQAB";

        private const string XMLPUBLICKEY = "<RSAKeyValue><Modulus>uGlfrSAd6K7FZegCqdaSbayYwbA691TcWfL7zW3uKMPdP269eHYXBCk1614c2LkOT068yr8lZIJIP+ad6ofOWR2p6bjz1K/Am96aJIyXL/+hS//bN8L3+900XnfQBbmbkS1uoemKAQqR5bzEJQQyGchyommCabcBvZYPmL+fCxs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        #region byte数组加密解密

        /// <summary>
        /// Passes the input to the cipher in chunks of maxLength bytes and joins the output blocks.
        /// For 300 bytes and maxLength 128, it processes offsets 0 and 128 with 128 bytes each,
        /// then offset 256 with the last 44 bytes. Empty input processes no block.
        /// </summary>
        private static byte[] ProcessData(byte[] byteData, IAsymmetricBlockCipher cipher, int maxLength)
        {
            int inputLen = byteData.Length;

            using (MemoryStream outStream = new MemoryStream())
            {
                int offSet = 0;
                int i = 0;
                byte[] cache;

                while (inputLen - offSet > 0)
                {
                    if (inputLen - offSet > maxLength)
                    {
                        cache = cipher.ProcessBlock(byteData, offSet, maxLength);
                    }
                    else
                    {
                        cache = cipher.ProcessBlock(byteData, offSet, inputLen - offSet);
                    }
                    outStream.Write(cache, 0, cache.Length);
                    i++;
                    offSet = i * maxLength;
                }

                return outStream.GetBuffer();
            }
        }

        #endregion

        public static string Decrypt(string encryptedData)
        {
            // Null, empty or whitespace-only input is rejected before any decoding.
            if (string.IsNullOrWhiteSpace(encryptedData))
            {
                throw new Exception("需要解密的参数为空");
            }

            // Line breaks and spaces are removed first, so Base64 text wrapped across lines still
            // decodes.
            string base64String = encryptedData.Replace("\r", "").Replace("\n", "").Replace(" ", "");

            byte[] data = Convert.FromBase64String(base64String);

            string pubkeyBase64String = CryptoUtils.PUBLICKEY;
            byte[] pubkeyByteData = Convert.FromBase64String(pubkeyBase64String);

            int nl = CryptoUtils.MAX_DECRYPT_BLOCK;
            int el = 3;
            byte[] nArray = new byte[nl];
            byte[] eArray = new byte[el];

            int i;
            // The modulus is the 128 bytes at indexes 29 to 156 of the decoded key. The next loop
            // skips two bytes and takes the 3 exponent bytes at indexes 159 to 161.
            for (i = 0; i < nl; ++i)
                nArray[i] = pubkeyByteData[29 + i];
            for (i = 0; i < el; ++i)
                eArray[i] = pubkeyByteData[29 + nl + 2 + i];

            // Sign 1 makes both values non-negative, whatever the top bit of the first byte.
            BigInteger n = new BigInteger(1, nArray);
            BigInteger e = new BigInteger(1, eArray);

            RsaKeyParameters pubKey = new RsaKeyParameters(false, n, e);

            IAsymmetricBlockCipher cipher = new Pkcs1Encoding(new RsaEngine()); ;

            // False selects decryption, so with a public key the padding is removed from data that
            // the private key produced.
            cipher.Init(false, pubKey);

            data = ProcessData(data, cipher, CryptoUtils.MAX_DECRYPT_BLOCK);
            string xmlData = Encoding.UTF8.GetString(data, 0, data.Length);

            return xmlData;
        }

        private static string PUBLICKEY_BOTAO = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCJqxDxK30SbP93GrLuFA76A6Jkq/1Y/L+wcOwr6e/DtSVRgZmdJ6mmi71Zt09os+i/9CzWuA9IexFm40JFvEkpsrUVHDQz4Z0WZp4hDNKxypZW3F0B94HEj1OVC8hhzzCQTr5h3AkmWS7ezyoi9qwTiji2onMacnffZ1Z2yBBomQIDAQAB";
        
        /// <summary>
        /// Same steps as Decrypt with PUBLICKEY_BOTAO, so this key needs the same byte layout for
        /// the fixed offsets to work.
        /// </summary>
        public static string Decrypt_botao(string encryptedData)
        {
            if (string.IsNullOrWhiteSpace(encryptedData))
            {
                throw new Exception("需要解密的参数为空");
            }

            string base64String = encryptedData.Replace("\r", "").Replace("\n", "").Replace(" ", "");

            byte[] data = Convert.FromBase64String(base64String);

            string pubkeyBase64String = CryptoUtils.PUBLICKEY_BOTAO;
            byte[] pubkeyByteData = Convert.FromBase64String(pubkeyBase64String);

            int nl = CryptoUtils.MAX_DECRYPT_BLOCK;
            int el = 3;
            byte[] nArray = new byte[nl];
            byte[] eArray = new byte[el];

            int i;
            for (i = 0; i < nl; ++i)
                nArray[i] = pubkeyByteData[29 + i];
            for (i = 0; i < el; ++i)
                eArray[i] = pubkeyByteData[29 + nl + 2 + i];

            BigInteger n = new BigInteger(1, nArray);
            BigInteger e = new BigInteger(1, eArray);

            RsaKeyParameters pubKey = new RsaKeyParameters(false, n, e);

            IAsymmetricBlockCipher cipher = new Pkcs1Encoding(new RsaEngine()); ;

            cipher.Init(false, pubKey);

            data = ProcessData(data, cipher, CryptoUtils.MAX_DECRYPT_BLOCK);
            string xmlData = Encoding.UTF8.GetString(data, 0, data.Length);

            return xmlData;
        }
        /// <summary>
        /// RSA公钥加密方法
        /// </summary>
        public static string RSAEncrypt(string content)
        {
            string encryptStr = string.Empty;
            // The provider is disposed after one use. False selects PKCS#1 v1.5 padding instead of
            // OAEP. The whole UTF-8 content goes through a single Encrypt call, so it must fit in
            // one block.
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(CryptoUtils.XMLPUBLICKEY);
                byte[] encryptBts = rsa.Encrypt(Encoding.UTF8.GetBytes(content), false);
                encryptStr = Convert.ToBase64String(encryptBts);
            }
            return encryptStr;
        }
    }
}
