/*
 * Stores the timestamp-authority URL, name and password AES-encrypted in one file and reads them
 * back. The file holds a 16-byte salt, then the 16-byte IV, then the ciphertext of three
 * length-prefixed strings in the order Url, Name, Password. Both methods derive the key from
 * Crypto.secureAsRequired and the salt, so a file saved under one secret reads back only with that
 * secret.
 */
namespace KPDFCore
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using App.Timestamping;

    public static class Signer
    {
        public class TsaParameters
        {
            public string Url { get; set; }
            public string Name { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// True when the settings were read from the file named by BRILENO_TSASETTINGS
            /// instead of the stored one.
            /// </summary>
            public bool WasRedirected { get; set; }
        }

        /// <summary>
        /// Nothing in this class assigns these fields. deriveKey reads secureAsRequired, so it must
        /// be set before any load or save.
        /// </summary>
        internal static class Crypto
        {
            internal static string secureAsRequired;
            internal static int secretSet;
        }

        public static TsaParameters loadEncryptedTsaSettings()
        {
            // SettingsPath is read first: TimestampConfig's static constructor sets the secret.
            string path = TimestampConfig.SettingsPath;
            string redirect = Environment.GetEnvironmentVariable("BRILENO_TSASETTINGS");
            // An empty variable counts as unset. A redirect to a missing file still returns
            // WasRedirected as true.
            TsaParameters tsa = new TsaParameters { WasRedirected = !string.IsNullOrEmpty(redirect) };
            if (tsa.WasRedirected)
            {
                path = redirect;
            }
            // With no file, Url, Name and Password stay null. Saved settings come back as ""
            // instead, because saving writes nulls as empty strings.
            if (!File.Exists(path))
            {
                return tsa;
            }
            using (FileStream file = File.OpenRead(path))
            using (Aes aes = Aes.Create())
            {
                byte[] salt = new byte[16];
                byte[] iv = new byte[16];
                // A file shorter than 32 bytes makes ReadExactly throw EndOfStreamException.
                file.ReadExactly(salt);
                file.ReadExactly(iv);
                aes.Key = deriveKey(salt);
                aes.IV = iv;
                using (BinaryReader reader = new BinaryReader(new CryptoStream(file, aes.CreateDecryptor(), CryptoStreamMode.Read)))
                {
                    tsa.Url = reader.ReadString();
                    tsa.Name = reader.ReadString();
                    tsa.Password = reader.ReadString();
                }
            }
            return tsa;
        }

        public static void saveEncryptedTSASettings(TsaParameters tsa)
        {
            string path = TimestampConfig.SettingsPath;
            // Saving always goes to SettingsPath, never to the redirect, and truncates any file
            // there.
            using (FileStream file = File.Create(path))
            using (Aes aes = Aes.Create())
            {
                // A fresh salt on each save gives a new key each time. Aes.Create has already made
                // a random IV.
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                aes.Key = deriveKey(salt);
                file.Write(salt);
                file.Write(aes.IV);
                // Disposing the writer before the file closes lets the CryptoStream write its
                // padded final block.
                using (BinaryWriter writer = new BinaryWriter(new CryptoStream(file, aes.CreateEncryptor(), CryptoStreamMode.Write)))
                {
                    writer.Write(tsa.Url ?? "");
                    writer.Write(tsa.Name ?? "");
                    writer.Write(tsa.Password ?? "");
                }
            }
        }

        private static byte[] deriveKey(byte[] salt)
        {
            // PBKDF2 with SHA-256 and 100000 rounds; the 32 bytes make an AES-256 key.
            return Rfc2898DeriveBytes.Pbkdf2(Crypto.secureAsRequired, salt, 100000, HashAlgorithmName.SHA256, 32);
        }
    }
}
