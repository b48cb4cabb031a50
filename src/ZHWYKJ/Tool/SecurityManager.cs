/*
 * Key and credential helpers. RSAGenerateKeysDotNet makes a 2048-bit RSA pair as .NET XML, and the
 * two converters re-encode such XML keys through Bouncy Castle into Base64 DER: PKCS#8 for the
 * private key and X.509 SubjectPublicKeyInfo for the public key. GenerateString passes the 62
 * letters and digits of ALLCHAR with the length to DataRun.WxPayManager. MD5EncryptSalt computes
 * PBKDF2 with HMAC-SHA256, not MD5.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ZHWYKJ.Tool
{
    /// <summary>
    /// 加密工具
    /// </summary>
    public static class SecurityManager
    {
        private const string ALLCHAR = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// 生成RSA密钥对（.NET XML 格式）
        /// </summary>
        public static RSAKey RSAGenerateKeysDotNet()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // ToXmlString(true) includes the private parameters, while false gives only the
                // modulus and exponent, so PrivateKey alone holds the whole pair.
                return new RSAKey { PrivateKey = rsa.ToXmlString(true), PublicKey = rsa.ToXmlString(false) };
            }
        }

        /// <summary>
        /// .NET XML 私钥转为 PKCS#8（Base64），Java、PHP 使用
        /// </summary>
        public static string RSAPrivateKeyXmlToPkcs8(string privateKeyXml)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKeyXml);
                // ExportParameters(true) needs private parts in the XML; a public-only XML key
                // makes it throw CryptographicException.
                var keyPair = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true));
                return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).GetEncoded());
            }
        }

        /// <summary>
        /// .NET XML 公钥转为 Java 的 X.509 格式（Base64）
        /// </summary>
        public static string RSAPublicKeyDotNet2Java(string publicKeyXml)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                var publicKey = DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false));
                return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetEncoded());
            }
        }

        /// <summary>
        /// 指定长度的随机字母数字串
        /// </summary>
        public static string GenerateString(int length)
        {
            return new DataRun.WxPayManager().GenerateString(length, ALLCHAR);
        }

        /// <summary>
        /// 加盐密码散列：返回"盐:PBKDF2-SHA256(密码,盐)"（16字节，32位十六进制），盐在第一个":"前，验证时取出盐再算一次
        /// </summary>
        public static string MD5EncryptSalt(string password, string salt)
        {
            // The salt is used as its UTF-8 bytes with 100000 iterations, so the same password and
            // salt always give the same string. For example, salt "abc" gives "abc:" followed by
            // 32 lowercase hex digits.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 100000, HashAlgorithmName.SHA256))
            {
                byte[] hash = pbkdf2.GetBytes(16);
                // BitConverter writes bytes as uppercase pairs joined by dashes; removing the
                // dashes and lowercasing gives plain hex, two digits per byte.
                return salt + ":" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
