using System;
using Microsoft.Win32;
using uMark_Video;
using Xunit;

namespace VideoWatermarker.Tests
{
    /// <summary>
    /// Common's rules that StartupCheck and the dialogs rest on. Every other class of the program
    /// needs WPF, which does not load under Mono.
    /// </summary>
    public class CommonTests
    {
        private const string TestKey = "Software\\VideoWatermarkerTests";
        private const string InstallDateKey = "Software\\Microsoft\\WHoldParameters6";

        [Fact]
        public void ActivationDateIsStoredEncryptedAndDecryptsToToday()
        {
            // The machine's own install date is put back afterwards, so the test gives it no new trial.
            string Before = Common.GetRegValue(Registry.CurrentUser, InstallDateKey, "");
            try
            {
                Common.SetActivationDate();

                // Read as StartupCheck reads it: the default value of the key.
                string Stored = Common.GetRegValue(Registry.CurrentUser, InstallDateKey, "");
                string Decrypted = Common.Decrypt(Stored);
                Assert.NotEqual(Decrypted, Stored);
                Assert.Equal(DateTime.Today, DateTime.Parse(Decrypted));
            }
            finally
            {
                if (Before != "")
                    Common.SetRegValue(Registry.CurrentUser, InstallDateKey, "", Before);
            }
        }

        [Fact]
        public void DecryptOfAPlainDateGivesEmpty()
        {
            Assert.Equal("", Common.Decrypt(DateTime.Today.ToString("yyyy-MM-dd")));
        }

        [Fact]
        public void RegValueIsEmptyUntilSetThenHoldsTheText()
        {
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            try
            {
                Assert.Equal("", Common.GetRegValue(Registry.CurrentUser, TestKey, "IncludeSubFolders"));

                Common.SetRegValue(Registry.CurrentUser, TestKey, "IncludeSubFolders", "True");
                Assert.Equal("True", Common.GetRegValue(Registry.CurrentUser, TestKey, "IncludeSubFolders"));
                Assert.Equal("", Common.GetRegValue(Registry.CurrentUser, TestKey, "Email"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            }
        }
    }
}
