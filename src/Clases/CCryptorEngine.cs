/*
 * Encrypts and decrypts text reversibly with TripleDES in ECB mode and PKCS7 padding, and carries
 * the ciphertext as Base64. Encriptar turns UTF-8 bytes into Base64 ciphertext and Desencriptar
 * reverses each step, so text only round-trips when both use the same key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Encriptar_DesEncriptar
{
    /// <summary>
    /// Cifrado reversible (TripleDES) de comandos del trace y claves de Web.config, texto en Base64
    /// </summary>
    public class CCryptorEngine
    {
        /// <summary>
        /// The 16-byte MD5 digest serves as a two-key TripleDES key. It is static, so every
        /// instance shares it and any instance can decrypt what another encrypted.
        /// </summary>
        private static readonly byte[] llave = new MD5CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes("garbeLix.CCryptorEngine"));

        public string Encriptar(string pTexto)
        {
            // Null is treated as empty text, which still pads to one 8-byte block and comes out as
            // 12 Base64 characters.
            byte[] datos = Encoding.UTF8.GetBytes(pTexto ?? string.Empty);
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider { Key = llave, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            {
                return Convert.ToBase64String(tdes.CreateEncryptor().TransformFinalBlock(datos, 0, datos.Length));
            }
        }

        public string Desencriptar(string pTexto)
        {
            // Input that is not Base64 throws FormatException here, before any decryption happens.
            byte[] datos = Convert.FromBase64String(pTexto ?? string.Empty);
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider { Key = llave, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            {
                return Encoding.UTF8.GetString(tdes.CreateDecryptor().TransformFinalBlock(datos, 0, datos.Length));
            }
        }
    }
}
