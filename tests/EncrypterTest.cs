/*
 * Checks that Encrypter round-trips a password containing a space and a non-ASCII letter, that the
 * stored form differs from what was entered, and that an empty string stays empty both ways.
 */
using log4net;
using OnlineSyncCommon.Utils;
using Xunit;

namespace OnlineSyncCommon.Tests
{
    public class EncrypterTest
    {
        private readonly Encrypter _encrypter = new Encrypter(LogManager.GetLogger(typeof(EncrypterTest)));

        [Fact]
        public void StoredPasswordDecryptsToWhatWasEntered()
        {
            var stored = _encrypter.EncryptString("s3cret pässword");

            Assert.NotEqual("s3cret pässword", stored);
            Assert.Equal("s3cret pässword", _encrypter.DecryptString(stored));
            Assert.Equal("", _encrypter.EncryptString(""));
            Assert.Equal("", _encrypter.DecryptString(""));
        }
    }
}
