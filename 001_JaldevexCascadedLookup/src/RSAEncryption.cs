using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Xml;

namespace Jaldevex.CascadedLookupPL
{
    /// <summary>
    /// RSA public-key operation used to read data signed with the matching private key
    /// (PKCS#1 v1.5 block type 1). Only the public key is ever loaded here.
    /// </summary>
    public class RSAEncryption
    {
        private BigInteger modulus;
        private BigInteger exponent;
        private int modulusLength;

        /// <summary>
        /// Loads the public key from its XML form:
        /// &lt;RSAKeyValue&gt;&lt;Modulus&gt;base64&lt;/Modulus&gt;&lt;Exponent&gt;base64&lt;/Exponent&gt;&lt;/RSAKeyValue&gt;.
        /// </summary>
        public void LoadPublicFromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            byte[] modulusBytes = Convert.FromBase64String(doc.DocumentElement["Modulus"].InnerText);
            modulus = FromBigEndian(modulusBytes);
            exponent = FromBigEndian(Convert.FromBase64String(doc.DocumentElement["Exponent"].InnerText));
            modulusLength = modulusBytes.Length;
        }

        /// <summary>
        /// Applies the public key (m = c^e mod n) to each block of modulus length and removes the
        /// PKCS#1 v1.5 type 1 padding (00 01 FF..FF 00 payload); the payloads are concatenated.
        /// </summary>
        /// <exception cref="CryptographicException">A block is not correctly padded.</exception>
        public byte[] PublicDecryption(byte[] data)
        {
            using (MemoryStream result = new MemoryStream())
            {
                for (int offset = 0; offset < data.Length; offset += modulusLength)
                {
                    byte[] block = new byte[Math.Min(modulusLength, data.Length - offset)];
                    Buffer.BlockCopy(data, offset, block, 0, block.Length);
                    byte[] em = ToBigEndian(BigInteger.ModPow(FromBigEndian(block), exponent, modulus), modulusLength);

                    int separator = 2;
                    while (separator < em.Length && em[separator] == 0xFF)
                    {
                        separator++;
                    }
                    if (em[0] != 0 || em[1] != 1 || separator < 10 || separator == em.Length || em[separator] != 0)
                    {
                        throw new CryptographicException("Bad padding.");
                    }
                    result.Write(em, separator + 1, em.Length - separator - 1);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Big-endian unsigned bytes to a non-negative BigInteger, which takes little-endian two's
        /// complement bytes: the bytes are reversed and a zero sign byte is appended.
        /// </summary>
        private static BigInteger FromBigEndian(byte[] bytes)
        {
            byte[] little = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++)
            {
                little[i] = bytes[bytes.Length - 1 - i];
            }
            return new BigInteger(little);
        }

        /// <summary>
        /// Non-negative BigInteger to big-endian unsigned bytes, left-padded with zeros to length.
        /// </summary>
        private static byte[] ToBigEndian(BigInteger value, int length)
        {
            byte[] little = value.ToByteArray();
            byte[] big = new byte[length];
            for (int i = 0; i < length && i < little.Length; i++)
            {
                big[length - 1 - i] = little[i];
            }
            return big;
        }
    }
}
