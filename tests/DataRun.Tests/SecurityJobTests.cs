/*
 * Runs the key and password jobs on seeded users and checks the stored values with BouncyCastle
 * and SecurityManager rather than by comparing strings.
 */
using System;
using System.Data;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Xunit;
using ZHWYKJ.Tool;

namespace DataRun.Tests
{
    public class SecurityJobTests : JobTest
    {
        [Fact]
        public void RSAKeyZSGivesEveryUserAKeyPairThatBelongsTogether()
        {
            Exec("insert into T_USER (USER_ID) values (1), (2)");

            Run("RSAKeyZS");

            DataTable users = Rows("select PRIVATEKEY, PUBLICKEY from T_USER");
            // Two users must get different keys.
            Assert.NotEqual(users.Rows[0][0], users.Rows[1][0]);
            byte[] data = Encoding.UTF8.GetBytes("订单");
            foreach (DataRow user in users.Rows)
            {
                ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                // The private key is Base64 of a PKCS#8 structure and the public one is Base64 of
                // a SubjectPublicKeyInfo, which is what these factories parse. Signing with one
                // and verifying with the other shows that the two belong to one pair.
                signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String((string)user[0])));
                signer.BlockUpdate(data, 0, data.Length);
                byte[] signature = signer.GenerateSignature();

                ISigner verifier = SignerUtilities.GetSigner("SHA256withRSA");
                verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String((string)user[1])));
                verifier.BlockUpdate(data, 0, data.Length);
                Assert.True(verifier.VerifySignature(signature));
            }
        }

        [Fact]
        public void MD5SaltReplacesEveryPasswordByItsSaltedHash()
        {
            Exec("insert into T_USER (USER_ID, PASSWORD) values (1, 'pw1'); insert into DS_USER (ID, PASSWORD) values (5, 'pw5'); insert into T_MANAGER values (9, 'pw9')");

            Run("MD5Salt");

            foreach (string[] user in new[] { new[] { "T_USER", "pw1" }, new[] { "DS_USER", "pw5" }, new[] { "T_MANAGER", "pw9" } })
            {
                string stored = Scalar("select PASSWORD from " + user[0]);
                // The stored form is the salt, a colon and then the hash, and the salt must be 16
                // characters long.
                string salt = stored.Substring(0, stored.IndexOf(':'));
                Assert.Equal(16, salt.Length);
                Assert.Equal(stored, SecurityManager.MD5EncryptSalt(user[1], salt));
                Assert.NotEqual(stored, SecurityManager.MD5EncryptSalt("other", salt));
                // The stored value must not equal a plain lowercase hex MD5 of password plus salt,
                // so the job has to use SecurityManager's own scheme.
                Assert.NotEqual(salt + ":" + BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(user[1] + salt))).Replace("-", "").ToLowerInvariant(), stored);
            }
        }
    }
}
