/*
 * Exercises HashPassword and VerifyPassword. A match is case-sensitive, and the random salt makes
 * two hashes of one password differ. A stored value never matches when it has no colon, as with
 * "GeHeim", or when its parts are not valid Base64, as with "Ge" and "Heim".
 */
using SyteTec.Core.Encryption;
using Xunit;

namespace SyteTec.Core.Tests
{
    public class EncryptionProviderTests
    {
        [Fact]
        public void OnlyThePasswordMatchesItsStoredHash()
        {
            string stored = EncryptionProvider.HashPassword("GeHeim");

            Assert.True(EncryptionProvider.VerifyPassword("GeHeim", stored));
            Assert.False(EncryptionProvider.VerifyPassword("geheim", stored));
            Assert.False(EncryptionProvider.VerifyPassword(stored, stored));
            Assert.NotEqual(stored, EncryptionProvider.HashPassword("GeHeim"));
            Assert.False(EncryptionProvider.VerifyPassword("GeHeim", "GeHeim"));
            Assert.False(EncryptionProvider.VerifyPassword("Ge:Heim", "Ge:Heim"));
        }
    }
}
