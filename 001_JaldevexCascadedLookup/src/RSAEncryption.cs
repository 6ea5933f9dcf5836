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
        /// Both values are big-endian unsigned integers.
        /// </summary>
        /// <param name="xml">The public key XML.</param>
        public void LoadPublicFromXml(string xml)
        {
            if (xml == null)
            {
                throw new ArgumentNullException("xml");
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "RSAKeyValue")
            {
                throw new CryptographicException("The key XML has no RSAKeyValue element.");
            }

            byte[] modulusBytes = ReadBase64Element(root, "Modulus");
            byte[] exponentBytes = ReadBase64Element(root, "Exponent");

            BigInteger n = FromBigEndian(modulusBytes);
            BigInteger e = FromBigEndian(exponentBytes);
            if (n.Sign <= 0 || e.Sign <= 0)
            {
                throw new CryptographicException("The key XML holds an invalid modulus or exponent.");
            }

            modulus = n;
            exponent = e;
            // The block length is the byte length of the modulus without leading zero bytes.
            modulusLength = ToBigEndian(n).Length;
        }

        /// <summary>
        /// Applies the public key (m = c^e mod n) to each block of modulus length and removes the
        /// PKCS#1 v1.5 type 1 padding (00 01 FF..FF 00 payload). The payloads of all blocks are
        /// returned concatenated.
        /// </summary>
        /// <param name="data">The signed data, one or more big-endian blocks of modulus length.</param>
        /// <returns>The payload.</returns>
        /// <exception cref="CryptographicException">No key is loaded, the data length is not a
        /// multiple of the modulus length, or a block is not correctly padded.</exception>
        public byte[] PublicDecryption(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (modulusLength == 0)
            {
                throw new CryptographicException("No public key has been loaded.");
            }
            if (data.Length == 0 || data.Length % modulusLength != 0)
            {
                throw new CryptographicException("The data length is not a multiple of the key length.");
            }

            using (MemoryStream result = new MemoryStream())
            {
                byte[] block = new byte[modulusLength];
                for (int offset = 0; offset < data.Length; offset += modulusLength)
                {
                    Buffer.BlockCopy(data, offset, block, 0, modulusLength);
                    byte[] payload = DecryptBlock(block);
                    result.Write(payload, 0, payload.Length);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Public-key operation and padding check for one block of modulus length.
        /// </summary>
        private byte[] DecryptBlock(byte[] block)
        {
            BigInteger c = FromBigEndian(block);
            if (c >= modulus)
            {
                throw new CryptographicException("The data is out of range for the key.");
            }

            BigInteger m = BigInteger.ModPow(c, exponent, modulus);
            byte[] raw = ToBigEndian(m);

            // Left-pad to the modulus length so the leading 00 of the padding is restored.
            byte[] em = new byte[modulusLength];
            Buffer.BlockCopy(raw, 0, em, modulusLength - raw.Length, raw.Length);

            // 00 01, then at least 8 FF bytes, then the 00 separator.
            if (em.Length < 11 || em[0] != 0x00 || em[1] != 0x01)
            {
                throw new CryptographicException("Bad padding.");
            }
            int i = 2;
            while (i < em.Length && em[i] == 0xFF)
            {
                i++;
            }
            if (i == em.Length || em[i] != 0x00 || i - 2 < 8)
            {
                throw new CryptographicException("Bad padding.");
            }
            i++;

            byte[] payload = new byte[em.Length - i];
            Buffer.BlockCopy(em, i, payload, 0, payload.Length);
            return payload;
        }

        /// <summary>
        /// Reads and decodes the Base64 text of a child element of the key XML.
        /// </summary>
        private static byte[] ReadBase64Element(XmlElement root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            if (node == null || String.IsNullOrEmpty(node.InnerText.Trim()))
            {
                throw new CryptographicException("The key XML has no " + name + " element.");
            }
            try
            {
                return Convert.FromBase64String(node.InnerText.Trim());
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The " + name + " element is not valid Base64.", ex);
            }
        }

        /// <summary>
        /// Big-endian unsigned bytes to a non-negative BigInteger. BigInteger takes little-endian
        /// two's complement bytes, so the bytes are reversed and a zero sign byte is appended.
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
        /// Non-negative BigInteger to big-endian unsigned bytes without leading zero bytes
        /// (an empty array for zero).
        /// </summary>
        private static byte[] ToBigEndian(BigInteger value)
        {
            byte[] little = value.ToByteArray();
            int length = little.Length;
            while (length > 0 && little[length - 1] == 0)
            {
                length--;
            }
            byte[] big = new byte[length];
            for (int i = 0; i < length; i++)
            {
                big[i] = little[length - 1 - i];
            }
            return big;
        }
    }
}
