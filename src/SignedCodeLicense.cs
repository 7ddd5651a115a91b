/*
 * Verifies license codes. A code is normalized and decoded from a 32-symbol alphabet into 70
 * bytes, which are split into 6 data bytes and a 64-byte ECDSA signature. The signature is checked
 * over the data with SHA-256 against the embedded public key, and the serial is then looked up in
 * a revoked set. Check verifies the code stored in Settings; Activate verifies user input and
 * stores its normalized form only when the result is Valid.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Talrinor
{
    // ここには公開鍵だけを置く。
    internal sealed class SignedCodeLicense : ILicenseProvider
    {
        const string PublicKey = "";  // EccPublicBlob 形式の Base64
        const byte FormatVersion = 1;
        const int DataLen = 6;
        const int SigLen = 64;
        /// <summary>
        /// 112 symbols of 5 bits each give 560 bits, which is 70 bytes, exactly DataLen plus
        /// SigLen.
        /// </summary>
        const int CodeChars = 112;
        /// <summary>
        /// 32 symbols, one per 5-bit value; I, L, O and U are absent, and Normalize maps I, L and O
        /// onto digits.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public string StoredCode
        {
            get
            {
                string v = Settings.Get("License", "Code", "");
                // A blank or whitespace-only value counts as no code, so Check reports None.
                return String.IsNullOrWhiteSpace(v) ? null : v;
            }
        }

        public LicenseStatus Check(ISet<uint> revoked)
        {
            string code = StoredCode;
            return code == null ? new LicenseStatus { State = LicenseState.None } : Verify(code, revoked);
        }

        public LicenseStatus Activate(string input, ISet<uint> revoked)
        {
            LicenseStatus status = Verify(input, revoked);
            if (status.IsValid) { Settings.Set("License", "Code", Normalize(input)); }
            return status;
        }

        public static LicenseStatus Verify(string input, ISet<uint> revoked)
        {
            // With no key text, the result is NotAvailable before any decoding.
            if (PublicKey.Length == 0) { return new LicenseStatus { State = LicenseState.NotAvailable }; }
            byte[] blob = Decode(input);
            // Byte 0 must be the format version, and the decoded length must be exactly 70 bytes.
            if (blob == null || blob.Length != DataLen + SigLen || blob[0] != FormatVersion)
            {
                return new LicenseStatus { State = LicenseState.Invalid };
            }
            bool ok;
            try
            {
                using (CngKey key = CngKey.Import(Convert.FromBase64String(PublicKey), CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                {
                    byte[] data = new byte[DataLen];
                    byte[] sig = new byte[SigLen];
                    Buffer.BlockCopy(blob, 0, data, 0, DataLen);
                    Buffer.BlockCopy(blob, DataLen, sig, 0, SigLen);
                    ok = ecdsa.VerifyData(data, sig);
                }
            }
            catch { ok = false; }
            if (!ok) { return new LicenseStatus { State = LicenseState.Invalid }; }

            // Byte 1 is the kind and bytes 2 to 5 are the serial, read by BitConverter in machine
            // byte order; all six bytes are covered by the signature.
            LicenseStatus result = new LicenseStatus { State = LicenseState.Valid, Kind = blob[1], Serial = BitConverter.ToUInt32(blob, 2) };
            // Revocation is checked only after the signature passes; a null set skips it. Revoked
            // is not Valid, so Activate does not store such a code.
            if (revoked != null && revoked.Contains(result.Serial)) { result.State = LicenseState.Revoked; }
            return result;
        }

        // 大文字化・"-"/空白除去・O→0・I/L→1
        static string Normalize(string input)
        {
            if (input == null) { return ""; }
            StringBuilder sb = new StringBuilder();
            foreach (char ch in input.ToUpperInvariant())
            {
                if (ch != '-' && !Char.IsWhiteSpace(ch)) { sb.Append(ch); }
            }
            string body = sb.ToString();
            // A "WK" prefix is dropped only when it precedes exactly 112 symbols; the body is then
            // always prefixed with "WK-".
            if (body.StartsWith("WK") && body.Length == CodeChars + 2) { body = body.Substring(2); }
            StringBuilder grouped = new StringBuilder("WK-");
            foreach (char ch in body)
            {
                char c = ch;
                if (c == 'O') { c = '0'; }
                else if (c == 'I' || c == 'L') { c = '1'; }
                grouped.Append(c);
            }
            return grouped.ToString();
        }

        static byte[] Decode(string input)
        {
            // Drops the "WK-" that Normalize always adds.
            string s = Normalize(input).Substring(3);
            List<byte> buf = new List<byte>();
            int acc = 0, bits = 0;
            foreach (char ch in s)
            {
                int v = Alphabet.IndexOf(ch);
                if (v < 0) { return null; }
                // Bits are shifted into an accumulator, and a byte is taken whenever 8 bits are
                // ready. For "10", acc becomes 1 and then 32 with 10 bits, which yields byte 8 and
                // leaves 2 zero bits. Leftover bits below 8 at the end are dropped.
                acc = (acc << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    buf.Add((byte)(acc >> bits));
                    acc &= (1 << bits) - 1;
                }
            }
            return buf.ToArray();
        }
    }
}
