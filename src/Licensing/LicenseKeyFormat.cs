using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElraTro.Licensing
{
    /// <summary>
    /// Shareable licence keys are short, readable and typeable: <c>ERPC-XXXXX-XXXXX-XXXXX-XXXXX</c>,
    /// a product prefix followed by 15 random characters (75 random bits from a 32-character
    /// alphabet) and a 5-character check derived from the prefix and those characters.
    /// A key has to be copied by hand, so it is grouped, it avoids the letters that look like
    /// digits (O, I, L), and the check catches mistypes.
    /// </summary>
    public static class LicenseKeyFormat
    {
        /// <summary>Unambiguous alphabet only: no O, I, L.</summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";   // 32 characters
        public const string Prefix = "ERPC";
        public const string FitnessPrefix = "FITC";
        public const string FitnessGymPrefix = "FITG";
        public static readonly string[] Prefixes = { Prefix, FitnessPrefix, FitnessGymPrefix };
        private const int PrefixLength = 4;
        private const int CoreLength = 15;
        private const int CheckLength = 5;
        /// <summary>
        /// Legacy web keys are 25 characters with no prefix and no check, and they are recognised
        /// only by length and alphabet.
        /// </summary>
        private const string LegacyWebAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // 32 characters, I/O/0/1 excluded

        /// <summary>Generates a fresh random core and formats it (prefix + 15 + 5).</summary>
        public static string Generate() => Generate(Prefix);

        /// <summary>Generate with an explicit product prefix.</summary>
        public static string Generate(string prefix)
        {
            // Only the three listed prefixes are allowed, because TryNormalize recognises no
            // others.
            if (Array.IndexOf(Prefixes, prefix) < 0)
                throw new ArgumentException("Unknown key prefix '" + prefix + "'.", nameof(prefix));
            var core = new char[CoreLength];
            var bytes = new byte[CoreLength];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 256 is a multiple of 32, so taking each byte modulo 32 leaves every character
            // equally likely: 5 bits per character, 75 bits for the 15.
            for (var i = 0; i < core.Length; i++) core[i] = Alphabet[bytes[i] % Alphabet.Length];

            var coreText = new string(core);
            // Result shape: ERPC-AAAAA-BBBBB-CCCCC-DDDDD, where the last group is the check.
            return prefix + "-" + coreText.Substring(0, 5) + "-" + coreText.Substring(5, 5) + "-" +
                   coreText.Substring(10, 5) + "-" + Check(prefix, coreText);
        }

        /// <summary>
        /// Formats and validates a key of any known prefix against its embedded check. Raw legacy web
        /// keys are not accepted here because they have no embedded check.
        /// </summary>
        public static string TryNormalize(string key)
        {
            // Only letters and digits are kept, so dashes, spaces and case do not matter. A full
            // key is 4 + 20 = 24 characters, or 20 without the prefix.
            var raw = new string((key ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            string prefix;
            if (raw.Length == 24)
            {
                prefix = Prefixes.FirstOrDefault(p => raw.StartsWith(p, StringComparison.Ordinal)) ?? string.Empty;
                if (prefix.Length == 0) return null;
                raw = raw.Substring(4);
            }
            else if (raw.Length == 20)
            {
                // A key typed without a prefix is taken as ERPC.
                prefix = Prefix;
            }
            else
            {
                return null;
            }

            // Letters that are easily mistaken for digits map onto the digits instead of failing the key.
            var normalized = raw.Replace('O', '0').Replace('I', '1').Replace('L', '1');
            if (normalized.Any(c => Alphabet.IndexOf(c) < 0)) return null;

            var core = normalized.Substring(0, CoreLength);
            // Mistypes show up here: the 5 check characters must equal Check over the prefix and
            // the 15-character core.
            if (Check(prefix, core) != normalized.Substring(CoreLength)) return null;
            return prefix + "-" + core.Substring(0, 5) + "-" + core.Substring(5, 5) + "-" +
                   core.Substring(10, 5) + "-" + normalized.Substring(CoreLength);
        }

        /// <summary>
        /// Null when the key does not validate.
        /// </summary>
        public static string PrefixOf(string key) => TryNormalize(key)?.Substring(0, 4);

        public static bool IsWellFormed(string key, string prefix) =>
            string.Equals(PrefixOf(key), prefix, StringComparison.Ordinal);

        /// <summary>Canonical spacing/casing; returns the input upper-cased and trimmed if it does not parse.</summary>
        public static string Normalize(string key)
        {
            // A key copied by hand can carry O/I/L where the digits are meant, so map them first.
            var raw = new string((key ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray())
                .Replace('O', '0').Replace('I', '1').Replace('L', '1');
            // The O/I/L mapping runs before this prefix test. Only ERPC contains none of those
            // letters, so FITC and FITG keys take the fallback.
            if (raw.Length == 24 && raw.StartsWith(Prefix, StringComparison.Ordinal)) raw = raw.Substring(PrefixLength);
            if (raw.Length != 20)
                return (key ?? string.Empty).Trim().ToUpperInvariant();

            // The check group is only formatted here, not verified.
            return Prefix + "-" + raw.Substring(0, 5) + "-" + raw.Substring(5, 5) + "-" +
                   raw.Substring(10, 5) + "-" + raw.Substring(CoreLength, 5);
        }

        public static bool IsWellFormed(string key)
        {
            var parts = Normalize(key).Split('-');
            // Only ERPC keys pass; keys with other prefixes need the two-argument overload.
            if (parts.Length != 5 || parts[0] != Prefix || parts.Skip(1).Any(p => p.Length != 5 || p.Any(c => !Alphabet.Contains(c))))
                return false;
            return Check(Prefix, parts[1] + parts[2] + parts[3]) == parts[4];
        }

        /// <summary>Looks at whether a key is a raw 25-character legacy web key.</summary>
        public static bool IsLegacyWebKey(string key)
        {
            var raw = new string((key ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (raw.Length == 25)
                return raw.All(c => LegacyWebAlphabet.IndexOf(c) >= 0);
            return false;
        }

        /// <summary>Whether a key is either a well-formed key or a legacy web key.</summary>
        public static bool IsAcceptable(string key) => IsWellFormed(key) || IsLegacyWebKey(key);

        /// <summary>For the wire: the canonical form of a well-formed key, otherwise the key trimmed and upper-cased.</summary>
        public static string ForServer(string key) => IsWellFormed(key) ? Normalize(key) : (key ?? string.Empty).Trim().ToUpperInvariant();

        private static string Check(string prefix, string core)
        {
            // Each prefix hashes under its own tag, so the same core gives a different check for
            // each product. Changing a tag invalidates every key already issued under it.
            var kind = prefix == Prefix ? "ElraTro-key|" : prefix + "-key|";
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.ASCII.GetBytes(kind + core));
                var sb = new StringBuilder(5);
                // The first 5 hash bytes, each taken modulo 32, pick the check characters.
                for (var i = 0; i < CheckLength; i++) sb.Append(Alphabet[hash[i] % Alphabet.Length]);
                return sb.ToString();
            }
        }
    }
}
