/*
 * Checks a password against length and character-class rules and reports the first rule it breaks
 * as a user-facing message.
 */
namespace AlteRel
{
    public static class PasswordPolicy
    {
        public const int MinLength = 8;

        /// <summary>
        /// Rules are checked in this order: at least 8 characters, an uppercase letter, a lowercase
        /// letter, and a character that is neither letter nor digit; digits are not required. "Pass
        /// word" passes because the space counts as special, while Passw0rd fails the
        /// special-character rule.
        /// </summary>
        public static bool IsValid(string password, out string error)
        {
            if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            {
                error = $"Password must be at least {MinLength} characters.";
                return false;
            }

            if (!password.Any(char.IsUpper))
            {
                error = "Password must include an uppercase letter.";
                return false;
            }

            if (!password.Any(char.IsLower))
            {
                error = "Password must include a lowercase letter.";
                return false;
            }

            if (!password.Any(c => !char.IsLetterOrDigit(c)))
            {
                error = "Password must include a special character.";
                return false;
            }

            error = "";
            return true;
        }
    }
}
