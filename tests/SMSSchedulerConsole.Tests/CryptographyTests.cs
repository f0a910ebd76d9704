/*
 * Checks Cryptography against known texts: its decrypted connection string must equal a fixed
 * value, and a text encrypted and then decrypted with the same key must come back unchanged.
 */
using Cryptographys;
using Xunit;

namespace SMSSchedulerConsole.Tests
{
    public class CryptographyTests
    {
        [Fact]
        public void ConnectionStringIsTheDecryptedAppConfigSetting()
        {
            Assert.Equal("Data Source=127.0.0.1;Initial Catalog=TimeCheckV2.6;User ID=sa;Pwd=DB_PASSWORD;", Cryptography.GetDecryptedConnectionString());
        }

        [Fact]
        public void DecryptGivesBackTheEncryptedTextAndEmptyForAnyOtherText()
        {
            string cipher = Cryptography.Encrypt("User ID=sa;Pwd=secret;", "ENCRYPTION_KEY");
            Assert.NotEqual("User ID=sa;Pwd=secret;", cipher);
            Assert.Equal("User ID=sa;Pwd=secret;", Cryptography.Decrypt(cipher, "ENCRYPTION_KEY"));
            // Decrypt gives an empty string, and does not throw, for text that is not a cipher.
            Assert.Equal("", Cryptography.Decrypt("not a cipher", "ENCRYPTION_KEY"));
        }
    }
}
