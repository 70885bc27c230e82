/*
 * Hashes and checks passwords with PBKDF2-SHA512. HashPassword produces a '$'-separated record
 * holding a format tag, algorithm, iteration count, random salt and hash. VerifyPassword sends
 * stored values with that prefix to VerifyCurrentFormat and all others to VerifyLegacyFormat,
 * which handles older Base64 salt-plus-hash strings. Both paths recompute the hash with the stored
 * parameters, compare in fixed time, and set needsRehash when a matching stored value should be
 * replaced by a fresh HashPassword result. IsValidPassword is a separate strength check.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using static AlteRel.Utils;

namespace AlteRel
{
    public class PasswordHasher
    {

        /// <summary>
        /// A current record reads PBKDF2V1$SHA512$220000$salt$hash. The 16-byte salt is 24 Base64
        /// characters and the 32-byte hash is 44.
        /// </summary>
        private const int SaltSize = 16;
        private const int CurrentIterations = 220_000;
        private const int CurrentHashSize = 32;
        private const string CurrentFormat = "PBKDF2V1";
        private const string CurrentAlgorithm = "SHA512";
        private static string logfile = "passwordhasher.log";

        // Legacy (Salt + Hash) remains so old rows continue to verify
        private const int LegacyIterations = 10_000;
        /// <summary>
        /// A legacy value decodes to 80 bytes: the 16-byte salt followed by a 64-byte hash made
        /// with 10,000 iterations.
        /// </summary>
        private const int LegacyHashSize = 64;
        /// <summary>
        /// Accepts 8 to 128 characters with at least one digit and at least one non-word character
        /// or underscore; letter case is not checked. For example, abcdef_1 passes and abcdefg1
        /// fails.
        /// </summary>
        public static bool IsValidPassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                return false;
            }
            if (password.Length < 8 || password.Length > 128)
            {
                return false;
            }
            bool hasSpecialChar = Regex.IsMatch(password, @"[\W_]");
            bool hasInt = password.Any(char.IsDigit);
            return hasSpecialChar && hasInt;
        }
        /// <summary>
        /// Draws a new random salt on each call, so hashing the same password twice gives different
        /// records. A null password throws.
        /// </summary>
        public static string HashPassword(string password)
        {
            if (password is null) throw new ArgumentNullException(nameof(password));

            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            var hash = Pbkdf2Sha512(password, salt, CurrentIterations, CurrentHashSize);

            return string.Join("$",
                CurrentFormat,
                CurrentAlgorithm,
                CurrentIterations,
                Convert.ToBase64String(salt),
                Convert.ToBase64String(hash));
        }

        public static bool VerifyPassword(string enteredPassword, string storedHashedPassword) =>
            VerifyPassword(enteredPassword, storedHashedPassword, out _);
        public static bool VerifyPassword(string enteredPassword, string storedHashedPassword, out bool needsRehash)
        {
            needsRehash = false;

            try
            {
                // An empty entered password or a blank stored value never matches.
                if (string.IsNullOrEmpty(enteredPassword) || string.IsNullOrWhiteSpace(storedHashedPassword))
                {
                    return false;
                }

                // New self describing format
                if (storedHashedPassword.StartsWith($"{CurrentFormat}$", StringComparison.Ordinal))
                {
                    return VerifyCurrentFormat(enteredPassword, storedHashedPassword, out needsRehash);
                }

                // Backwards compatibility for existing rows
                return VerifyLegacyFormat(enteredPassword, storedHashedPassword, out needsRehash);
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged to passwordhasher.log through Utils.LogMsg
                // and counts as a failed match.
                Utils.LogMsg($"{nameof(VerifyPassword)}", logfile, ex, 0, null, true, true, LogLevel.INFO);
                return false;
            }
        }

        /// <summary>
        /// Rejects the record on a field count other than five, a format or algorithm other than
        /// the current ones, a non-positive or unparsable iteration count, invalid Base64, or a
        /// salt that is not 16 bytes. Base64 never contains '$', so the split is reliable. Hash
        /// length and iterations come from the record, so records with older parameters still
        /// verify.
        /// </summary>
        private static bool VerifyCurrentFormat(string enteredPassword, string storedHashedPassword, out bool needsRehash)
        {
            needsRehash = false;

            var parts = storedHashedPassword.Split('$');
            if (parts.Length != 5)
            {
                return false;
            }

            var format = parts[0];
            var algorithm = parts[1];
            var iterationsText = parts[2];
            var saltText = parts[3];
            var hashText = parts[4];
            if (format != CurrentFormat || algorithm != CurrentAlgorithm)
            {
                return false;
            }

            if (!int.TryParse(iterationsText, out var iterations) || iterations <= 0)
            {
                return false;
            }

            byte[] salt;
            byte[] storedHash;
            try
            {
                salt = Convert.FromBase64String(saltText);
                storedHash = Convert.FromBase64String(hashText);
            }
            catch
            {
                return false;
            }

            if (salt.Length != SaltSize || storedHash.Length == 0)
            {
                return false;
            }
            var computedHash = Pbkdf2Sha512(enteredPassword, salt, iterations, storedHash.Length);
            // FixedTimeEquals does not stop at the first differing byte, and arrays of different
            // lengths compare as unequal.
            var isMatch = CryptographicOperations.FixedTimeEquals(computedHash, storedHash);
            if (isMatch)
            {
                // A match with fewer than 220,000 iterations, or with a hash length other than 32
                // bytes, asks the caller to rehash. A record with more iterations than the current
                // count is not flagged.
                if (iterations < CurrentIterations || storedHash.Length != CurrentHashSize)
                {
                    needsRehash = true;
                }
            }
            return isMatch;
        }

        /// <summary>
        /// Decodes the whole stored string as Base64, then takes the first 16 bytes as salt and the
        /// remaining 64 as the hash. A decoded value of any other length fails.
        /// </summary>
        private static bool VerifyLegacyFormat(string enteredPassword, string storedHashedPassword, out bool needsRehash)
        {
            needsRehash = false;

            byte[] hashBytes;
            try
            {
                hashBytes = Convert.FromBase64String(storedHashedPassword);
            }
            catch
            {
                return false;
            }
            if (hashBytes.Length != SaltSize + LegacyHashSize)
            {
                return false;
            }

            var salt = new byte[SaltSize];
            var storedHash = new byte[LegacyHashSize];
            Buffer.BlockCopy(hashBytes, 0, salt, 0, SaltSize);
            Buffer.BlockCopy(hashBytes, SaltSize, storedHash, 0, LegacyHashSize);
            var computedHash = Pbkdf2Sha512(enteredPassword, salt, LegacyIterations, LegacyHashSize);
            var isMatch = CryptographicOperations.FixedTimeEquals(computedHash, storedHash);
            if (isMatch)
            {
                // Tell caller to upgrade hash after successful login
                needsRehash = true;
            }
            return isMatch;
        }
        /// <summary>
        /// Both formats derive through this one call, which differs between them only in iteration
        /// count and output length.
        /// </summary>
        private static byte[] Pbkdf2Sha512(string password, byte[] salt, int iterations, int hashSize)
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                iterations,
                HashAlgorithmName.SHA512,
                hashSize);
        }
    }
}
