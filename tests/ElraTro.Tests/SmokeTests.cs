using ElraTro.Licensing;
using Xunit;

namespace ElraTro.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds() => Assert.Equal(0, (int)LicenseState.Valid);
    }
}
