/*
 * Provides a reversible per-character substitution cipher, which Configuration uses to turn stored
 * passwords back into text, plus an MD5 hex digest helper. EncryptString and DecryptString walk
 * the input once, cycling a column number from 1 to 5 by character position. They hand each
 * character to FindCharacter with the plain column 0 and the substitute column swapped between the
 * two directions. Characters the table does not hold pass through unchanged. The hash helpers are
 * independent of the substitution table.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace File_Transfer_Manager
{
    public class Crypto
    {
        /// <summary>
        /// Highest substitute column index; character positions cycle through columns 1 to 5.
        /// </summary>
        private readonly int _lastColumn;
        /// <summary>
        /// Last row index of the substitution table, which has 94 rows numbered 0 to 93.
        /// </summary>
        private readonly int _lastRow;

        public Crypto()
        {
            _lastColumn = 5;
            _lastRow = 93;
        }

        #region "-- Public Methods --"

        /// <summary>
        /// The column for each character depends only on its position. Characters 1 to 5 use
        /// columns 1 to 5, the sixth returns to column 1, and the seventh uses column 2. Each
        /// character is looked up in column 0 and replaced by the entry in its position's column,
        /// so the output is as long as the input.
        /// </summary>
        public string EncryptString(string toEncrypt)
        {
            var encryptedString = "";
            var arrayColumn = 0;

            //Loops through each character of the string and translates it into an encrypted character based on characters
            //relative position in the string.

            for (var i = 0; i != toEncrypt.Length; i++)
            {
                // The reset comes before the increment, giving the sequence 1, 2, 3, 4, 5, 1, and
                // so on; column 0 is never used as a substitute.
                if (arrayColumn == _lastColumn) { arrayColumn = 0; }

                var character = toEncrypt[i];
                arrayColumn = arrayColumn + 1;
                var encryptedCharacter = FindCharacter(character, 0, arrayColumn);
                encryptedString = encryptedString + encryptedCharacter.ToString();
            }
            return encryptedString;
        }

        /// <summary>
        /// Uses the same position cycle as EncryptString with the lookup reversed. A character is
        /// found in its position's column and replaced by the column 0 entry, so each character
        /// must be read at the same position it was encrypted at.
        /// </summary>
        public string DecryptString(string toDecrypt)
        {
            var decryptedString = "";
            var arrayColumn = 0;

            for (var i = 0; i != toDecrypt.Length; i++)
            {
                if (arrayColumn == _lastColumn) { arrayColumn = 0; }

                var character = toDecrypt[i];
                arrayColumn = arrayColumn + 1;
                var decryptedCharacter = FindCharacter(character, arrayColumn, 0);
                decryptedString += decryptedCharacter.ToString();
            }
            return decryptedString;
        }

        #endregion

        #region "-- Private Methods --"
        /// <summary>
        /// Loops through the assignments and returns the character relative to the position in the charatcer array.
        /// </summary>
        /// <param name="character">Character that needs translating.</param>
        /// <param name="arrayColumn">Array column that the exisitng character resides.</param>
        /// <param name="encryptionArrayColumn">Array column that will contain the new encrypted character.</param>
        /// <returns>The encrypted character.</returns>
        protected char FindCharacter(char character, int arrayColumn, int encryptionArrayColumn)
        {
            int i ;
            // Each row pairs a plain character in column 0 with five substitutes in columns 1 to
            // 5.
            var characterProfiles = new[,]	
            {
                {'A', '!', 'a', 'B', 'L', 'o'},
                {'B', '£', 'b', 'C', 'M', 'p'},
                {'C', '$', 'c', 'D', 'N', 'q'},
                {'D', '%', 'd', 'E', 'O', 'r'},
                {'E', '^', 'e', 'F', 'P', 's'},
                {'F', '&', 'f', 'G', 'Q', 't'},
                {'G', '*', 'g', 'H', 'R', 'v'},
                {'H', '(', 'h', 'I', 'S', 'u'},
                {'I', ')', 'i', 'J', 'T', 'w'},
                {'J', '_', 'j', 'a', 'U', 'x'},
                {'K', ']', 'k', 'b', 'V', 'y'},
                {'L', '[', 'l', 'c', 'W', 'z'},
                {'M', '}', 'm', 'd', 'X', 'h'},
                {'N', '{', 'n', 'e', 'Y', 'i'},
                {'O', '~', 'o', 'f', 'Z', 'j'},
                {'P', '#', 'p', 'g', 'A', 'k'},
                {'Q', '@', 'q', 'h', 'B', 'l'},
                {'R', '\'', 'r', 'i', 'C', 'm'},
                {'S', ':', 's', 'j', 'D', 'n'},
                {'T', ';', 't', 'k', 'E', 'a'},
                {'U', '?', 'v', 'l', 'F', 'b'},
                {'V', '/', 'u', 'm', 'G', 'c'},
                {'W', '.', 'w', 'n', 'H', 'd'},
                {'X', ',', 'x', 'o', 'I', 'e'},
                {'Y', '>', 'y', 'p', 'J', 'f'},
                {'Z', '<', 'z', 'q', 'K', 'g'},
                {'a', '|', '!', 'r', '`', 'O'},
                {'b', '`', '£', 's', '¬', 'P'},
                {'c', '¬', '$', 't', '+', 'Q'},
                {'d', '-', '%', 'v', '=', 'R'},
                {'e', '=', '^', 'u', '-', 'S'},
                {'f', '+', '&', 'w', 'q', 'T'},
                {'g', 'z', '*', 'x', '~', 'U'},
                {'h', 'A', '(', 'y', '#', 'V'},
                {'i', 'B', ')', 'z', '@', 'W'},
                {'j', 'C', '_', '0', '\'', 'X'},
                {'k', 'D', ']', '9', ':', 'Y'},
                {'l', 'E', '[', '8', ';', 'Z'},
                {'m', 'F', '}', '7', '?', 'G'},
                {'n', 'G', '{', '6', '/', 'H'},
                {'o', 'H', '~', '5', '.', 'I'},
                {'p', 'I', '#', '4', ',', 'J'},
                {'q', 'J', '@', '3', '>', 'K'},
                {'r', 'K', '\'', '2', '<', 'L'},
                {'s', 'L', ':', '1', '|', 'M'},
                {'t', 'M', ';', '!', '!', 'N'},
                {'v', 'N', '?', '£', '£', 'A'},
                {'u', 'O', '/', '$', '$', 'B'},
                {'w', 'P', '.', '%', '%', 'C'},
                {'x', 'Q', ',', '^', '^', 'D'},
                {'y', 'R', '>', '&', '&', 'E'},
                {'z', 'S', '<', '*', '*', 'F'},
                {'1', 'T', '|', '(', '(', '@'},
                {'2', 'U', '`', ')', ')', '\''},
                {'3', 'V', '¬', '_', '_', ':'},
                {'4', 'W', '=', ']', ']', ';'},
                {'5', 'X', '+', '[', '[', '?'},
                {'6', 'Y', '-', '}', '}', '/'},
                {'7', 'Z', '0', '{', '{', '.'},
                {'8', '1', 'A', '~', '0', ','},
                {'9', '2', 'B', '#', '9', '>'},
                {'0', '3', 'C', '@', '8', '<'},
                {'!', '4', 'D', '\'', '7', '|'},
                {'£', '5', 'E', ':', '6', '`'},
                {'$', '6', 'F', ';', '5', '¬'},
                {'%', '7', 'G', '?', '4', '='},
                {'^', '8', 'H', '/', '3', '-'},
                {'&', '9', 'I', '.', '2', '+'},
                {'*', '0', 'J', ',', '1', '9'},
                {'(', 'a', 'K', '>', 'r', '*'},
                {')', 'b', 'L', '<', 's', '('},
                {'_', 'c', 'M', '|', 't', ')'},
                {']', 'd', 'N', '`', 'v', '_'},
                {'[', 'e', 'O', '¬', 'u', ']'},
                {'}', 'f', 'P', '-', 'w', '['},
                {'{', 'g', 'Q', '+', 'x', '}'},
                {'~', 'h', 'R', '=', 'y', '{'},
                {'#', 'i', 'S', 'Z', 'z', '~'},
                {'@', 'j', 'T', 'A', 'a', '#'},
                {'\'', 'k', 'U', 'K', 'b', '!'},
                {':', 'l', 'V', 'L', 'c', '£'},
                {';', 'm', 'W', 'M', 'd', '$'},
                {'?', 'n', 'X', 'N', 'e', '%'},
                {'/', 'o', 'Y', 'O', 'f', '^'},
                {'.', 'p', 'Z', 'P', 'g', '&'},
                {',', 'q', '1', 'Q', 'h', '0'},
                {'>', 'r', '2', 'R', 'i', '1'},
                {'<', 's', '3', 'S', 'j', '2'},
                {'|', 't', '4', 'T', 'k', '3'},
                {'`', 'v', '5', 'U', 'l', '4'},
                {'¬', 'u', '6', 'V', 'm', '5'},
                {'=', 'w', '7', 'W', 'n', '6'},
                {'+', 'x', '8', 'X', 'o', '7'},
                {'-', 'y', '9', 'Y', 'p', '8'}
            };

            // Scans the rows from top to bottom in the source column and takes the target-column
            // entry of the first matching row. If no row matches, the loop ends and the input
            // character is returned unchanged.
            for (i = 0; i <= _lastRow; i++)
            {
                if (characterProfiles[i,arrayColumn] != character) { continue; }
                character = characterProfiles[i,encryptionArrayColumn];
                break;
            }

            return character;
        }

        #endregion
        #region "-- Hash Handling --"

        /// <summary>
        /// Hashes the ASCII bytes of the input with MD5 and returns the 16-byte digest as 32
        /// upper-case hex digits. Characters outside ASCII are encoded as '?' before hashing.
        /// </summary>
        public string EncryptMd5Hash(string pin)
        {
            var md5Hash = new MD5CryptoServiceProvider();
            return ConvertToHex(md5Hash.ComputeHash(Encoding.ASCII.GetBytes(pin)));
        }

        /// <summary>
        /// Returns an empty string for a null or empty collection; otherwise it writes two
        /// upper-case hex digits per byte, so bytes 10 and 255 give "0AFF".
        /// </summary>
        private static string ConvertToHex(ICollection<byte> byteArray)
        {
            var b = new StringBuilder();
            if (byteArray == null) { return ""; }
            if (byteArray.Count <= 0) { return ""; }

            foreach (var bite in byteArray)
            {
                b.Append(string.Format("{0:X2}", bite));
            }
            return b.ToString();
        }

        #endregion
    }
}
