using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Utils;

namespace GVSecurity
{
    /// <summary>
    /// The program's cryptography. Strings and files are encrypted with AES-256 (CBC) under a key
    /// drawn from the password by PBKDF2 with a random salt, and carry an HMAC-SHA256, so a wrong
    /// password is detected rather than giving garbage. Layout: salt, IV, cipher text, HMAC.
    /// Key pairs are 2048-bit RSA in XML form; the private key is kept encrypted under the
    /// owner's password.
    /// </summary>
    public class SecurityContext
    {
        private static readonly Lazy<SecurityContext> lazy =
            new Lazy<SecurityContext>(() => new SecurityContext());
        public static SecurityContext Instance { get { return lazy.Value; } }

        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int KeyIterations = 10000;
        private const int RsaKeySize = 2048;
        private static readonly object keyFileLock = new object();

        private SecurityContext()
        {
        }

        #region keys and hashes
        /// <summary>
        /// The deterministic PBKDF2 string of a password, as Password.ToPBKDF2_String gives it.
        /// </summary>
        public string PasswordHash(string password)
        {
            return new Password(password).ToPBKDF2_String();
        }

        /// <summary>
        /// A random 192-bit key as 32 Base64 characters, used for folder keys and generated
        /// passwords.
        /// </summary>
        public string GenerateAESKey()
        {
            return Convert.ToBase64String(RandomBytes(24));
        }

        public string GeneratePinNumber(int digits)
        {
            var pin = new StringBuilder();
            using (var rng = RandomNumberGenerator.Create())
            {
                var b = new byte[1];
                while (pin.Length < digits)
                {
                    rng.GetBytes(b);
                    // 250 is the largest multiple of 10 below 256, so every digit is equally likely.
                    if (b[0] < 250)
                    {
                        pin.Append((char)('0' + b[0] % 10));
                    }
                }
            }

            return pin.ToString();
        }

        /// <summary>
        /// SHA-256 of the file's content as hex.
        /// </summary>
        public string GetFileHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// The statement that keys the server store, run on each new connection. The key is made
        /// at random on first use and kept in an owner-only file (see KeyFromFile).
        /// </summary>
        public string DbServerKey()
        {
            return "PRAGMA key = '" + KeyFromFile("DbServer.key") + "'";
        }

        /// <summary>
        /// The mail service key, from the appSettings entry "EmailKey" (empty when unset).
        /// </summary>
        public string EmailKey()
        {
            return ConfigurationManager.AppSettings["EmailKey"] ?? string.Empty;
        }

        /// <summary>
        /// Reads a random 256-bit hex key from Keys/&lt;fileName&gt; in the application folder, making
        /// the file the first time. The Keys folder is open to its owner only.
        /// </summary>
        internal static string KeyFromFile(string fileName)
        {
            lock (keyFileLock)
            {
                string folder = Path.Combine(SystemInfo.SystemInfo.Instance.ApplicationDirName, "Keys");
                if (!DirectoryManager.CreateLimitedAccessDirectory(folder, true))
                {
                    throw new SecurityException(SecurityResponse.Type.Failed, "The key folder " + folder + " could not be made private.");
                }

                string path = Path.Combine(folder, fileName);
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, BitConverter.ToString(RandomBytes(32)).Replace("-", string.Empty));
                }

                return File.ReadAllText(path).Trim();
            }
        }
        #endregion

        #region password checks
        public PasswordUtils.Status ValaidatePassword(string password, string repeated)
        {
            return PasswordUtils.Validate(password, repeated);
        }

        public PasswordUtils.ePasswordStrength PasswordStrength(string password)
        {
            return PasswordUtils.Strength(password);
        }

        public PasswordUtils.ePasswordStrength MasterKeyStrength(string masterKey)
        {
            return PasswordUtils.MasterKeyStrength(masterKey);
        }

        /// <summary>
        /// Asks the range service in SystemInfo.HaveIBeenPwnedLink with the first five hex digits
        /// of the password's SHA-1; the password itself never leaves the machine. Failure means
        /// it was found; no answer gives NoInternetConnection.
        /// </summary>
        public PwnedStatus HaveIBeenPwned(string password)
        {
            string hash;
            using (var sha = SHA1.Create())
            {
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty))).Replace("-", string.Empty);
            }

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(SystemInfo.SystemInfo.Instance.HaveIBeenPwnedLink + hash.Substring(0, 5));
                request.Timeout = 10000;
                request.UserAgent = "DorriNor";
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith(hash.Substring(5) + ":", StringComparison.OrdinalIgnoreCase))
                        {
                            return PwnedStatus.Failure;
                        }
                    }
                }

                return PwnedStatus.Success;
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is NotSupportedException)
            {
                return PwnedStatus.NoInternetConnection;
            }
        }
        #endregion

        #region strings
        public string EncryptString(string plaintext, Password password)
        {
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes(plaintext)))
            using (var output = new MemoryStream())
            {
                Encrypt(input, output, password);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Null when the password is wrong or the text is not a cipher of this kind.
        /// </summary>
        public string DecryptString(string ciphertext, Password password)
        {
            try
            {
                using (var input = new MemoryStream(Convert.FromBase64String(ciphertext)))
                using (var output = new MemoryStream())
                {
                    return Decrypt(input, output, password) ? Encoding.UTF8.GetString(output.ToArray()) : null;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentNullException || ex is CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// A new folder key: its text is returned through plainKey, and the key encrypted under the
        /// master key is the result.
        /// </summary>
        public string CreateFolderEncryptionKey(Password masterKey, out string plainKey)
        {
            plainKey = GenerateAESKey();
            return EncryptString(plainKey, masterKey);
        }
        #endregion

        #region RSA
        /// <summary>
        /// Item1 is the private key encrypted under the password, Item2 the public key.
        /// </summary>
        public Tuple<string, string> CreateKeyPair(Password password)
        {
            using (var rsa = new RSACryptoServiceProvider(RsaKeySize))
            {
                rsa.PersistKeyInCsp = false;
                return new Tuple<string, string>(EncryptString(rsa.ToXmlString(true), password), rsa.ToXmlString(false));
            }
        }

        public string EncryptStringRSA(string plaintext, string publicKey)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKey);
                    return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(plaintext), true));
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentNullException || ex is System.Xml.XmlException)
            {
                throw new SecurityException(SecurityResponse.Type.Failed, "The text could not be encrypted with the public key.", ex);
            }
        }

        /// <summary>
        /// privateKey is the plain private key (as DecryptString gives it from the stored one).
        /// </summary>
        public string DecryptStringRSA(string ciphertext, string privateKey)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(privateKey);
                    return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(ciphertext), true));
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentNullException || ex is FormatException || ex is System.Xml.XmlException)
            {
                throw new SecurityException(SecurityResponse.Type.DecryptionFailed, "The text could not be decrypted with the private key.", ex);
            }
        }

        /// <summary>
        /// Opens the user's private key with the password, then the master key with it. Null when
        /// the user holds no master key or either step fails.
        /// </summary>
        public Password DecryptMasterKey(string encryptedMasterKey, string encryptedPrivateKey, Password password)
        {
            if (string.IsNullOrEmpty(encryptedMasterKey))
            {
                return null;
            }

            string privateKey = DecryptString(encryptedPrivateKey, password);
            if (privateKey == null)
            {
                return null;
            }

            try
            {
                return new Password(DecryptStringRSA(encryptedMasterKey, privateKey));
            }
            catch (SecurityException ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }
        #endregion

        #region files
        /// <summary>
        /// Writes "&lt;path&gt;&lt;EncryptedFileExension&gt;" beside the file; the plain file stays.
        /// </summary>
        public SecurityResponse.Type EncryptFile(Password key, string path, out string cipherPath)
        {
            cipherPath = path + SystemInfo.SystemInfo.Instance.EncryptedFileExension;
            try
            {
                using (var input = File.OpenRead(path))
                using (var output = File.Create(cipherPath))
                {
                    Encrypt(input, output, key);
                }

                return SecurityResponse.Type.Success;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                Logger.Instance.Log(ex);
                TryDelete(cipherPath);
                cipherPath = null;
                return SecurityResponse.Type.Failed;
            }
        }

        /// <summary>
        /// Decrypts the file at path into the same folder under the name filename and returns that
        /// path through plainPath. A wrong key gives DecryptionFailed and leaves no plain file.
        /// </summary>
        public SecurityResponse.Type DecryptFile(Password key, string path, string filename, ref string plainPath)
        {
            string target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileName(filename));
            if (string.Equals(target, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            {
                return SecurityResponse.Type.Failed;
            }

            try
            {
                bool decrypted;
                using (var input = File.OpenRead(path))
                using (var output = File.Create(target))
                {
                    decrypted = Decrypt(input, output, key);
                }

                if (!decrypted)
                {
                    TryDelete(target);
                    return SecurityResponse.Type.DecryptionFailed;
                }

                plainPath = target;
                return SecurityResponse.Type.Success;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                Logger.Instance.Log(ex);
                TryDelete(target);
                return SecurityResponse.Type.Failed;
            }
        }

        /// <summary>
        /// Opens the private key with the user's password, the folder key with the private key,
        /// and the file with the folder key.
        /// </summary>
        public SecurityResponse.Type DecryptFileWithShareKey(string shareKey, string encryptedPrivateKey, Password password, string path, string filename, out string plainPath)
        {
            plainPath = null;
            string privateKey = DecryptString(encryptedPrivateKey, password);
            if (privateKey == null)
            {
                return SecurityResponse.Type.DecryptionFailed;
            }

            try
            {
                var folderKey = new Password(DecryptStringRSA(shareKey, privateKey), true);
                return DecryptFile(folderKey, path, filename, ref plainPath);
            }
            catch (SecurityException ex)
            {
                return ex.Type;
            }
        }
        #endregion

        #region cipher streams
        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return bytes;
        }

        private static void DeriveKeys(Password password, byte[] salt, SymmetricAlgorithm aes, HMAC hmac)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password.Plaintext), salt, KeyIterations))
            {
                aes.Key = pbkdf2.GetBytes(32);
                hmac.Key = pbkdf2.GetBytes(32);
            }
        }

        private static void Encrypt(Stream input, Stream output, Password password)
        {
            byte[] salt = RandomBytes(SaltSize);
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256())
            {
                DeriveKeys(password, salt, aes, hmac);
                aes.GenerateIV();

                // The HMAC sees every byte written below it: salt, IV and cipher text.
                var macStream = new CryptoStream(output, hmac, CryptoStreamMode.Write);
                macStream.Write(salt, 0, SaltSize);
                macStream.Write(aes.IV, 0, IvSize);
                var cipherStream = new CryptoStream(macStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
                input.CopyTo(cipherStream);
                cipherStream.FlushFinalBlock();
                if (!macStream.HasFlushedFinalBlock)
                {
                    macStream.FlushFinalBlock();
                }

                output.Write(hmac.Hash, 0, MacSize);
            }
        }

        /// <summary>
        /// Checks the HMAC over the whole input first and writes nothing when it does not match.
        /// </summary>
        private static bool Decrypt(Stream input, Stream output, Password password)
        {
            long cipherLength = input.Length - SaltSize - IvSize - MacSize;
            if (cipherLength <= 0 || cipherLength % 16 != 0)
            {
                return false;
            }

            byte[] salt = ReadExactly(input, SaltSize);
            byte[] iv = ReadExactly(input, IvSize);
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256())
            {
                DeriveKeys(password, salt, aes, hmac);
                aes.IV = iv;
                hmac.TransformBlock(salt, 0, SaltSize, null, 0);
                hmac.TransformBlock(iv, 0, IvSize, null, 0);
                long cipherStart = input.Position;
                CopyPart(input, cipherLength, (buffer, count) => hmac.TransformBlock(buffer, 0, count, null, 0));
                hmac.TransformFinalBlock(new byte[0], 0, 0);

                byte[] mac = ReadExactly(input, MacSize);
                int difference = 0;
                for (int i = 0; i < MacSize; i++)
                {
                    difference |= mac[i] ^ hmac.Hash[i];
                }

                if (difference != 0)
                {
                    return false;
                }

                input.Position = cipherStart;
                var plainStream = new CryptoStream(output, aes.CreateDecryptor(), CryptoStreamMode.Write);
                CopyPart(input, cipherLength, (buffer, count) => plainStream.Write(buffer, 0, count));
                plainStream.FlushFinalBlock();
                return true;
            }
        }

        private static byte[] ReadExactly(Stream input, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = input.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new CryptographicException("The cipher ends early.");
                }

                read += n;
            }

            return buffer;
        }

        private static void CopyPart(Stream input, long length, Action<byte[], int> write)
        {
            var buffer = new byte[81920];
            while (length > 0)
            {
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (n == 0)
                {
                    throw new CryptographicException("The cipher ends early.");
                }

                write(buffer, n);
                length -= n;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
        }
        #endregion
    }
}
