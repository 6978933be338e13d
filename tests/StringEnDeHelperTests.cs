/*
 * Checks StringEnDeHelper: Encrypt and Decrypt round-trip Latin and Chinese text under one key,
 * and DecryptStrDiy raises one character, dropping the first character when passed true.
 */
using Microsoft.WindowsAPIDecodePack;
using Xunit;

namespace Microsoft.WindowsAPIDecodePack.Tests
{
    public class StringEnDeHelperTests
    {
        [Theory]
        [InlineData("hello world")]
        [InlineData("语音听写")]
        public void EncryptThenDecryptGivesTheTextBack(string text)
        {
            // A 4-character key is 8 bytes in UTF-16, the DES key size.
            string cipher = StringEnDeHelper.Encrypt(text, "k3y!");
            Assert.NotEqual(text, cipher);
            Assert.Equal(text, StringEnDeHelper.Decrypt(cipher, "k3y!"));
        }

        [Fact]
        public void DecryptStrDiyRaisesTheLastCharacterOrTheOneBeforeATrailingZero()
        {
            Assert.Equal("12345678", StringEnDeHelper.DecryptStrDiy("12345677"));
            // With a trailing zero the zero stays and the 4 before it becomes 5.
            Assert.Equal("12350", StringEnDeHelper.DecryptStrDiy("12340"));
            // Passing true gives the same raise but drops the leading 1.
            Assert.Equal("2345678", StringEnDeHelper.DecryptStrDiy("12345677", true));
            Assert.Equal("2350", StringEnDeHelper.DecryptStrDiy("12340", true));
        }
    }
}
