/*
 * Holds the RSA public key, as base64 modulus and exponent, against which license signatures are
 * verified.
 */
using System.Security.Cryptography;

namespace ElraTro.Licensing
{
    public static class LicensePublicKey
    {
        public const string Modulus = "nYWvOXG4+/XzfaM854McWSRB+vV5AFEMRlHGIDQtGY7gEXgJoIkkj91HtD6X5zKUbkkinjv8ESj3Y0wpOI+YsnRvf9HHv7yAFHNGMU+zWZkquG/AvJLKPg6sOrjR8QjegmcvrS9zw/JR0itjpBrU0XoFGMTP0m0Futa7AZXibtKRfZbSNoG3eag+pgikRT2LC4qShuOpQfOZWZO2RJBEGXaFCqf67w+bJBrQe/Bv9pvzVlVMaPGFXj33TFyS8e26/cRzFNmoDoblknPIhzpWbRwAiM3JW63gU3dKjfkQlxb8QAKN3Zwsx49HLBYwisDheAsuU6oAiDtzSyp73+SSiKLpfngi3Yml7dVsXaXPljgUko5vW4UlYiaV4fgK+vyNvTa+nA8vAeqMMv7rPWkzj6LlyDvKbPn6buuMSHU37eZnJWdp9T0dYyUHvZD1grXwz01oxhDkzkeWiGGDPzfbcC0JZunw8lwECUOj5Gr2X1Mx4SHPG3Ix6R/KGRkSuVFR";


        public const string Exponent = "AQAB";


        /// <summary>
        /// Builds new parameters on each read; LicenseMonitor passes them to LicenseCodec.Verify.
        /// </summary>
        public static RSAParameters Parameters => LicenseCodec.PublicKeyFromBase64(Modulus, Exponent);
    }
}
