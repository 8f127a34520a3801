/*
 * Round-trips the encrypted timestamp-authority settings through the real settings file. xUnit
 * builds a new instance per test, so the constructor and Dispose clear that file before and after
 * each test, and Dispose also unsets the redirect variable. Parallel runs are off because the file
 * and the environment variable are shared by the whole process.
 */
using System;
using System.IO;
using System.Text;
using App.Timestamping;
using Xunit;
using PdfSigner = KPDFCore.Signer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileNoTests
{
    public class SettingsTests : IDisposable
    {
        public SettingsTests()
        {
            File.Delete(TimestampConfig.SettingsPath);
        }

        public void Dispose()
        {
            File.Delete(TimestampConfig.SettingsPath);
            Environment.SetEnvironmentVariable("BRILENO_TSASETTINGS", null);
        }

        private static void assertSame(PdfSigner.TsaParameters expected, PdfSigner.TsaParameters actual)
        {
            Assert.Equal(expected.Url, actual.Url);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Password, actual.Password);
        }

        [Fact]
        public void savedSettingsLoadBackAndHideThePassword()
        {
            var saved = new PdfSigner.TsaParameters { Url = "http://127.0.0.1:1/tsa", Name = "zeměměřič", Password = "tajne-heslo-123" };
            PdfSigner.saveEncryptedTSASettings(saved);

            var loaded = PdfSigner.loadEncryptedTsaSettings();
            assertSame(saved, loaded);
            Assert.False(loaded.WasRedirected);
            // Latin1 maps each byte to one character, so the ASCII password would be found if it
            // were stored in plain text.
            string stored = Encoding.Latin1.GetString(File.ReadAllBytes(TimestampConfig.SettingsPath));
            Assert.DoesNotContain("tajne-heslo-123", stored);
        }

        [Fact]
        public void noFileGivesEmptySettings()
        {
            var loaded = PdfSigner.loadEncryptedTsaSettings();
            Assert.True(string.IsNullOrEmpty(loaded.Url));
            Assert.True(string.IsNullOrEmpty(loaded.Password));
            Assert.False(loaded.WasRedirected);
        }

        [Fact]
        public void redirectReadsTheOtherFile()
        {
            var saved = new PdfSigner.TsaParameters { Url = "http://127.0.0.1:2/jinde", Name = "jiný", Password = "heslo" };
            PdfSigner.saveEncryptedTSASettings(saved);
            string other = Path.GetTempFileName();
            // Moving the saved file over the empty temp file leaves nothing at the default path,
            // so the values can only come from the redirect.
            File.Move(TimestampConfig.SettingsPath, other, true);
            Environment.SetEnvironmentVariable("BRILENO_TSASETTINGS", other);

            var loaded = PdfSigner.loadEncryptedTsaSettings();
            assertSame(saved, loaded);
            Assert.True(loaded.WasRedirected);
            File.Delete(other);
        }
    }
}
