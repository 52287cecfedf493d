/*
 * Checks the GVSecurity operations through SecurityContext.Instance and TokenManager:
 * password-based string encryption, file encryption opened by the DorriNorReader program, a master
 * key opened through a key pair made under a user password, and tokens. Each test pairs a success
 * with a failure. A wrong password gives null or writes no file, and does not throw.
 */
using System.IO;
using GVSecurity;
using GVSecurity.Tokens;
using Xunit;

namespace Common.Tests
{
    public class SecurityTests
    {
        private static SecurityContext Security => SecurityContext.Instance;

        [Fact]
        public void StringDecryptsOnlyWithItsPassword()
        {
            var right = new Password("correct horse");
            // Differs from the right password only in the case of one letter, yet decryption must
            // still fail.
            var wrong = new Password("correct horsE");

            string cipher = Security.EncryptString("folder key", right);
            Assert.Equal("folder key", Security.DecryptString(cipher, right));
            Assert.Null(Security.DecryptString(cipher, wrong));
        }

        [Fact]
        public void ReaderOpensASharedFileOnlyWithTheSharePassword()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string plain = Path.Combine(folder, "plan.pdf");
            byte[] content = { 0, 1, 2, 255, 37 };
            File.WriteAllBytes(plain, content);
            // As FileShareManager shares it: plan.pdf.gv under the share password.
            Security.EncryptFile(new Password("share pw"), plain, out string shared);
            // The plain file is deleted, so its reappearance shows the reader decrypted the shared
            // file.
            File.Delete(plain);

            // The reader reads the password from standard input, which the test supplies as one
            // line.
            System.Console.SetIn(new StringReader("wrong pw\n"));
            DorriNorReader.Program.Main(new[] { shared });
            // With the wrong password no plain file is written back.
            Assert.False(File.Exists(plain));

            System.Console.SetIn(new StringReader("share pw\n"));
            DorriNorReader.Program.Main(new[] { shared });
            Assert.Equal(content, File.ReadAllBytes(plain));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MasterKeyOpensThroughKeyPairOnlyWithUserPassword()
        {
            var password = new Password("user password");
            var keys = Security.CreateKeyPair(password);
            // The master key is encrypted with the pair's second key and opened with the first key
            // plus the password.
            string masterKey = Security.EncryptStringRSA("master key", keys.Item2);

            Assert.Equal("master key", Security.DecryptMasterKey(masterKey, keys.Item1, password).Plaintext);
            Assert.Null(Security.DecryptMasterKey(masterKey, keys.Item1, new Password("other password")));
        }

        [Fact]
        public void TokenHoldsOnlyForItsUserAndItsTime()
        {
            var manager = new TokenManager();
            string token = manager.GenerateToken("uid-1", 1, true);

            Assert.Equal(TokenValidationStatus.VALID, manager.ValidateToken("uid-1", 1, token, 1, true));
            // A different user id and number make the same token INVALID.
            Assert.Equal(TokenValidationStatus.INVALID, manager.ValidateToken("uid-2", 2, token, 1, true));
            // Only the fourth argument changes from the VALID call, from 1 to 0, and that alone
            // gives EXPIRED.
            Assert.Equal(TokenValidationStatus.EXPIRED, manager.ValidateToken("uid-1", 1, token, 0, true));
        }
    }
}
