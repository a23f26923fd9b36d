/*
 * Checks LicenseKeyFormat's rules for keys. Generate makes prefixed keys that carry a check.
 * TryNormalize turns typed variants into the canonical key or into null. IsWellFormed and
 * IsAcceptable judge a key, and ForServer gives the form that is sent to the server. Keys of the
 * other products and older web keys without a check are covered too.
 */
using System;
using System.Linq;
using ElraTro.Licensing;
using Xunit;

namespace ElraTro.Tests
{
    public class LicenseKeyTests
    {
        [Fact]
        public void A_generated_key_reads_back_and_goes_to_the_server_as_it_is()
        {
            var key = LicenseKeyFormat.Generate();

            // After the prefix come four dash-separated groups of five characters from Crockford's
            // base-32 alphabet, which leaves out I, L, O and U.
            Assert.Matches("^ERPC(-[0-9A-HJKMNP-TV-Z]{5}){4}$", key);
            Assert.Equal(key, LicenseKeyFormat.TryNormalize(key));
            Assert.True(LicenseKeyFormat.IsWellFormed(key));
            Assert.True(LicenseKeyFormat.IsAcceptable(key));
            // ForServer accepts surrounding spaces, lowercase letters and spaces in place of
            // dashes, and still returns the canonical key.
            Assert.Equal(key, LicenseKeyFormat.ForServer(" " + key.ToLowerInvariant().Replace("-", " ") + " "));
        }

        [Fact]
        public void Typed_forms_of_a_key_normalize_to_it()
        {
            // A key with both a 0 and a 1 after the prefix, so that O, I and L can stand for them.
            var key = Enumerable.Range(0, 1000).Select(_ => LicenseKeyFormat.Generate())
                .First(k => k.Substring(5).Contains('0') && k.Substring(5).Contains('1'));
            // Substring(5) skips "ERPC-", and the body still contains its dashes.
            var body = key.Substring(5);

            Assert.Equal(key, LicenseKeyFormat.TryNormalize(key.ToLowerInvariant().Replace("-", " ")));
            Assert.Equal(key, LicenseKeyFormat.TryNormalize(body));                       // no prefix: ERPC
            Assert.Equal(key, LicenseKeyFormat.TryNormalize("ERPC" + body.Replace('0', 'O').Replace('1', 'I')));
            Assert.Equal(key, LicenseKeyFormat.TryNormalize("ERPC" + body.Replace('1', 'l')));
            // IsWellFormed also accepts O in place of 0.
            Assert.True(LicenseKeyFormat.IsWellFormed(key.Replace('0', 'O')));
        }

        [Theory]
        [InlineData(LicenseKeyFormat.FitnessPrefix)]
        [InlineData(LicenseKeyFormat.FitnessGymPrefix)]
        public void Keys_of_the_other_products_keep_their_prefix(string prefix)
        {
            var key = LicenseKeyFormat.Generate(prefix);

            Assert.Equal(key, LicenseKeyFormat.TryNormalize(key.ToLowerInvariant()));
            Assert.Equal(prefix, LicenseKeyFormat.PrefixOf(key));
            Assert.True(LicenseKeyFormat.IsWellFormed(key, prefix));
            Assert.False(LicenseKeyFormat.IsWellFormed(key, LicenseKeyFormat.Prefix));
            // The one-argument form is for ERPC keys only, and the same core under ERPC fails its check.
            Assert.False(LicenseKeyFormat.IsWellFormed(key));
            Assert.Null(LicenseKeyFormat.TryNormalize("ERPC" + key.Substring(4)));
            Assert.Equal(key, LicenseKeyFormat.ForServer(" " + key.ToLowerInvariant() + " "));
            // Generate throws for a prefix it does not know.
            Assert.Throws<ArgumentException>(() => LicenseKeyFormat.Generate("ABCD"));
        }

        [Fact]
        public void A_mistyped_key_is_refused()
        {
            var key = LicenseKeyFormat.Generate();
            var i = 6; // second character of the first group
            // Index 6 is the second character after "ERPC-". It is replaced by a different digit,
            // 2 or 3, so this single change has to be caught by the key's check.
            var typo = key.Substring(0, i) + (key[i] == '2' ? '3' : '2') + key.Substring(i + 1);

            Assert.Null(LicenseKeyFormat.TryNormalize(typo));
            Assert.False(LicenseKeyFormat.IsWellFormed(typo));
            Assert.False(LicenseKeyFormat.IsAcceptable(typo));
            Assert.Null(LicenseKeyFormat.TryNormalize(key.Substring(0, key.Length - 1)));     // one short
            Assert.Null(LicenseKeyFormat.TryNormalize("ABCD" + key.Substring(4)));          // unknown prefix
            Assert.Null(LicenseKeyFormat.TryNormalize(key.Substring(0, 6) + "U" + key.Substring(7))); // U is not in the alphabet
            Assert.Null(LicenseKeyFormat.TryNormalize(null));
        }

        [Theory]
        [InlineData("abcde fghjk mnpqr stuvw xyz23", true)]
        [InlineData("ABCDE-FGHJK-MNPQR-STUVW-XYZ20", false)]   // 0 is not in the web alphabet
        [InlineData("ABCDE-FGHJK-MNPQR-STUVW-XYZ2", false)]    // 24 characters
        public void A_legacy_web_key_is_acceptable_without_a_check(string key, bool acceptable)
        {
            Assert.Equal(acceptable, LicenseKeyFormat.IsAcceptable(key));
            Assert.False(LicenseKeyFormat.IsWellFormed(key));
            Assert.Null(LicenseKeyFormat.TryNormalize(key));
            // ForServer only trims and upper-cases a key it cannot normalize. The first case is
            // sent as "ABCDE FGHJK MNPQR STUVW XYZ23", with its inner spaces kept.
            Assert.Equal(key.Trim().ToUpperInvariant(), LicenseKeyFormat.ForServer(key));
        }
    }
}
