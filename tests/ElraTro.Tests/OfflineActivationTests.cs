/*
 * Checks the offline machine code round trip: a fully filled request is turned into text by
 * CreateMachineCode and read back by ReadMachineCode. The read must keep the licence, contact,
 * machine and hardware details but not the challenge or one-time password, must accept wrapped
 * whitespace and an upper-case checksum, and must give null for any damaged or empty code.
 */
using System.Collections.Generic;
using ElraTro.Licensing;
using Xunit;

namespace ElraTro.Tests
{
    public class OfflineActivationTests
    {
        /// <summary>
        /// Every field is set, ChallengeId and Otp included, so the first test can show that those
        /// two are left out of the code while the rest come back.
        /// </summary>
        private static ActivationRequest Request() => new ActivationRequest
        {
            LicenseKey = "ERPC-AAAAA-BBBBB-CCCCC-DDDDD",
            ContactName = "Ravi", ContactPhone = "98450 00000", ContactEmail = "ravi@example.com",
            Machine = new MachineIdentity { Name = "SHOP-PC", Hashes = new List<string> { "h1", "h2" } },
            Hardware = new Dictionary<string, string> { ["Memory (RAM)"] = "8 GB", ["Processor"] = "4 cores" },
            AppVersion = "3.2.1",
            ChallengeId = "c-1", Otp = "123456",
        };

        [Fact]
        public void A_machine_code_carries_the_request_and_no_one_time_password()
        {
            var code = OfflineActivation.CreateMachineCode(Request());
            var read = OfflineActivation.ReadMachineCode(code);

            Assert.StartsWith("ERPC1-", code);
            Assert.Equal("ERPC-AAAAA-BBBBB-CCCCC-DDDDD", read.LicenseKey);
            Assert.Equal("ravi@example.com", read.ContactEmail);
            Assert.Equal("SHOP-PC", read.Machine.Name);
            Assert.Equal(new[] { "h1", "h2" }, read.Machine.Hashes);
            Assert.Equal("8 GB", read.Hardware["Memory (RAM)"]);
            Assert.Equal("3.2.1", read.AppVersion);
            Assert.Null(read.ChallengeId);
            Assert.Null(read.Otp);
        }

        [Fact]
        public void A_code_wrapped_across_lines_with_its_checksum_in_capitals_reads()
        {
            var code = OfflineActivation.CreateMachineCode(Request());
            // The checksum follows the last dot; the body is broken at character 20 with a CRLF
            // and padded with spaces and a tab, and only the checksum part is upper-cased, so the
            // body keeps its case.
            var dot = code.LastIndexOf('.');
            var wrapped = "  " + code.Substring(0, 20) + "\r\n" + code.Substring(20, dot - 20) + " \t" + code.Substring(dot).ToUpperInvariant() + "\n";

            Assert.Equal("SHOP-PC", OfflineActivation.ReadMachineCode(wrapped).Machine.Name);
        }

        [Theory]
        [InlineData("changed")]
        [InlineData("lower-case prefix")]
        [InlineData("no checksum")]
        [InlineData("bad base64")]
        [InlineData("empty data")]
        [InlineData("blank")]
        public void A_damaged_code_reads_as_null(string damage)
        {
            var code = OfflineActivation.CreateMachineCode(Request());
            var dot = code.LastIndexOf('.');
            switch (damage)
            {
                // Swaps character 10, which lies past the six-character prefix, for a different
                // letter, so the body no longer matches its checksum.
                case "changed": code = code.Substring(0, 10) + (code[10] == 'A' ? 'B' : 'A') + code.Substring(11); break;
                // Unlike the checksum, the prefix must keep its capitals.
                case "lower-case prefix": code = "erpc1-" + code.Substring(6); break;
                case "no checksum": code = code.Substring(0, dot); break;
                // A correct checksum over text that is not base64.
                case "bad base64": code = "ERPC1-@@@@." + LicenseCodec.Sha256Hex("@@@@").Substring(0, 8); break;
                // Even with a matching checksum, nothing between the prefix and the dot reads as
                // null.
                case "empty data": code = "ERPC1-." + LicenseCodec.Sha256Hex("").Substring(0, 8); break;
                case "blank": code = " \n "; break;
            }

            Assert.Null(OfflineActivation.ReadMachineCode(code));
        }
    }
}
