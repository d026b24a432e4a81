/*
 * Checks Crypto from outside: EncryptString and DecryptString round-trip every table character at
 * every column position, characters outside the table pass through unchanged, and EncryptMd5Hash
 * returns upper-case hex.
 */
using File_Transfer_Manager;
using Xunit;

namespace File_Transfer_Tests
{
    public class CryptoTests
    {
        // Every character of the first column of Crypto's table.
        private const string TableCharacters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstvuwxyz1234567890!£$%^&*()_][}{~#@':;?/.,><|`¬=+-";

        [Fact]
        public void DecryptStringReadsBackWhatEncryptStringWritesOverTheWholeTable()
        {
            var crypto = new Crypto();
            // every character at every one of the five column positions
            for (var shift = 0; shift < 5; shift++)
            {
                // Each extra leading 'A' moves every table character one place on, so over shifts
                // 0 to 4 each character sits at each position modulo five; with shift 2, the
                // table's 'A' is at index 2.
                var plain = new string('A', shift) + TableCharacters;
                var encrypted = crypto.EncryptString(plain);

                Assert.NotEqual(plain, encrypted);
                Assert.Equal(plain, crypto.DecryptString(encrypted));
            }
        }

        [Fact]
        public void CharactersOutsideTheTableAreLeftAsTheyAre()
        {
            var crypto = new Crypto();
            var encrypted = crypto.EncryptString("ftp pass");

            // Index 3 is the space in "ftp pass"; it must come through unchanged.
            Assert.Equal(' ', encrypted[3]);
            Assert.Equal("ftp pass", crypto.DecryptString(encrypted));
        }

        [Fact]
        public void EncryptMd5HashGivesUpperCaseHex()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", new Crypto().EncryptMd5Hash("abc"));
        }
    }
}
