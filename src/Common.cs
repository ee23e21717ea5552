using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace uMark_Video
{
    /// <summary>
    /// State shared by every window: the mode and trial day set by MainWindow.StartupCheck, the
    /// output settings written by OutputOptions, and the registry, trial date, key and log helpers.
    /// </summary>
    public static class Common
    {
        public enum Mode { Free, Pro }

        #region Program state
        public static Mode ProgramMode;
        /// <summary>
        /// Day of the 15-day trial, with the install day as day 1. -1 once the trial is over or a
        /// valid key is stored.
        /// </summary>
        public static int TrialDay;
        public static bool IsActivated;
        public static string RegisteredEmail;

        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// The per-user folder that holds Temp, Settings and the log.
        /// </summary>
        public static string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "landaRen", "uMark-Video");
        #endregion

        #region Output settings
        /// <summary>
        /// "OriginalFolder" is the marker for writing each output beside its source.
        /// </summary>
        public static string OutputPath = "OriginalFolder";
        /// <summary>
        /// "" until the output dialog has stored a choice; "Same as source" keeps each source's
        /// extension.
        /// </summary>
        public static string OutputFormat = "";
        /// <summary>
        /// "None" is the marker for no suffix.
        /// </summary>
        public static string Suffix = "_edit";
        /// <summary>
        /// -1 keeps the original for each of these. Size is in MB, bitrates in kbit/s.
        /// </summary>
        public static int OutputSize = -1;
        public static int OutputWidth = -1;
        public static int VBitrate = -1;
        public static int ABitrate = -1;
        public static bool RemoveAudio = false;
        public static bool Overwrite = false;
        public static bool PreserveFolderStructure = false;
        public static int NumberOfCopies = 1;
        #endregion

        /// <summary>
        /// DateKey is hashed into the cipher key of the stored trial date; KeySalt is hashed with
        /// each email into its registration key.
        /// </summary>
        private const string DateKey = "uMark-Video/WHoldParameters6";
        private const string KeySalt = "landaRen:uMark-Video:Pro";
        private static readonly object LogLock = new object();

        #region Registry
        /// <summary>
        /// The value as text, or "" when the key or the value does not exist. An empty value name
        /// reads the key's default value.
        /// </summary>
        public static string GetRegValue(RegistryKey root, string subKey, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object value = (key == null) ? null : key.GetValue(valueName);
                return (value == null) ? "" : value.ToString();
            }
        }

        /// <summary>
        /// Creates the key when it does not exist yet and stores the value as text.
        /// </summary>
        public static void SetRegValue(RegistryKey root, string subKey, string valueName, string value)
        {
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value);
            }
        }
        #endregion

        #region Trial date
        /// <summary>
        /// Stores today's date, encrypted, as the default value StartupCheck reads. The date is
        /// written as yyyy-MM-dd, which DateTime.Parse reads back in any culture.
        /// </summary>
        public static void SetActivationDate()
        {
            string Today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            SetRegValue(Registry.CurrentUser, "Software\\Microsoft\\WHoldParameters6", "", Encrypt(Today));
        }

        /// <summary>
        /// The reverse of Encrypt. Text that Encrypt did not make gives "" instead of throwing.
        /// </summary>
        public static string Decrypt(string text)
        {
            try
            {
                using (Aes aes = CreateDateCipher())
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] data = Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch
            {
                return "";
            }
        }

        private static string Encrypt(string text)
        {
            using (Aes aes = CreateDateCipher())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes CreateDateCipher()
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(DateKey));
                byte[] iv = new byte[16];
                Array.Copy(hash, iv, 16);
                aes.Key = hash;
                aes.IV = iv;
            }
            return aes;
        }
        #endregion

        /// <summary>
        /// The registration key of an email address: a one-way hash of the address and a constant
        /// of the program: its first ten bytes as upper-case hex pairs joined by '-'.
        /// </summary>
        public static string GenerateKey(string email)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(email + "|" + KeySalt));
                return BitConverter.ToString(hash, 0, 10);
            }
        }

        /// <summary>
        /// Appends one time-stamped entry to log.txt in AppDataFolder. Callers on several threads
        /// write under one lock, and a failed write is dropped rather than thrown.
        /// </summary>
        public static void WriteLog(string text)
        {
            lock (LogLock)
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppDataFolder, "log.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
                }
                catch { }
            }
        }
    }
}
