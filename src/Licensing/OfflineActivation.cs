/*
 * Turns an activation request into a text machine code for activation without a network, and reads
 * such a code back. The code is the prefix, the base64 of the compact JSON, a dot, and the first 8
 * hex characters of a SHA-256 over the base64 text, which catches copying mistakes.
 * ReadMachineCode returns null for any code that fails these checks.
 */
using System;
using System.Text;

namespace ElraTro.Licensing
{
    public static class OfflineActivation
    {
        private const string Prefix = "ERPC1-";


        public static string CreateMachineCode(ActivationRequest request)
        {
            // Copies only these fields, so nothing else on the incoming request ends up in the
            // code.
            var body = new ActivationRequest
            {
                LicenseKey = request.LicenseKey,
                ContactName = request.ContactName,
                ContactPhone = request.ContactPhone,
                ContactEmail = request.ContactEmail,
                Machine = request.Machine,
                Hardware = request.Hardware,
                AppVersion = request.AppVersion,
            };

            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseJson.Serialize(body, false)));
            return Prefix + encoded + "." + LicenseCodec.Sha256Hex(encoded).Substring(0, 8);
        }


        public static ActivationRequest ReadMachineCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;

            // Whitespace is stripped so codes split across lines or pasted with spaces still read.
            var trimmed = RemoveWhitespace(code);
            if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
                return null;

            var body = trimmed.Substring(Prefix.Length);
            // The checksum follows the last dot; base64 text contains no dots.
            var dot = body.LastIndexOf('.');
            // A dot at index 0 means there is no data, and -1 means there is no checksum.
            if (dot <= 0)
                return null;

            var data = body.Substring(0, dot);
            // Hex comparison ignores case, so a checksum typed in upper case is still accepted.
            if (!string.Equals(LicenseCodec.Sha256Hex(data).Substring(0, 8), body.Substring(dot + 1), StringComparison.OrdinalIgnoreCase))
                return null;

            try
            {
                // Malformed base64 or JSON ends in null rather than an exception.
                return LicenseJson.Deserialize<ActivationRequest>(Convert.FromBase64String(data));
            }
            catch
            {
                return null;
            }
        }

        private static string RemoveWhitespace(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (var ch in text)
                if (!char.IsWhiteSpace(ch))
                    sb.Append(ch);
            return sb.ToString();
        }
    }
}
