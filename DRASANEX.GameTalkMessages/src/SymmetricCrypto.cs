using System;
using System.Text;
using System.Security.Cryptography;

namespace DRASANEX.GameTalkMessages
{
    public class SymmetricCrypto
    {
        /// <summary>
        /// Zeroes the buffer in place. A null buffer throws ArgumentException.
        /// </summary>
        public static void ClearBytes(byte[] Buffer)
        {
            if (Buffer == null)
            {
                throw new ArgumentException("Buffer");
            }
            for (int i = 0; i <= Buffer.Length-1; i++)
            {
                Buffer[i] = 0;
            }
        }

        // Creates random salt value of the length requested
        public static byte[] CreateRandomSalt(int Length)
        {
            // Create a buffer
            byte[] returnValue;
            // A length below 1 still yields one random byte.
            if (Length >= 1)
            {
                returnValue = new byte[Length];
            }
            else
            {
                returnValue = new byte[1];
            }

            // Create a new instance of the RNGCryptoServiceProvider 
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

            // Fill the array with a random value
            rng.GetBytes(returnValue);

            return returnValue;
        }


        // https://en.wikipedia.org/wiki/Salt_(cryptography)
        public static byte[] EncryptPassword(string textPassword)
        {
            if (string.IsNullOrEmpty(textPassword))
                return null;

            byte[] textPasswordBytes = Encoding.Unicode.GetBytes(textPassword);
            // The salt is random on each call, so the same password gives a different key each
            // time and the result cannot be derived again later.
            byte[] saltBytes = CreateRandomSalt(16);
            try
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(textPasswordBytes, saltBytes, 100000, HashAlgorithmName.SHA256);
                // 24 bytes give a 192-bit TripleDES key. Empty input or any derivation error
                // returns null.
                return pdb.GetBytes(24);
            }
            catch
            {

            }
            finally
            {
                // The password bytes and the salt are wiped after derivation; the returned key is
                // not.
                ClearBytes(textPasswordBytes);
                ClearBytes(saltBytes);
            }
            return null;
        }

    }
}
