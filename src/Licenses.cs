/*
 * Holds the result type of a license check, whose IsValid is true only for the Valid state, and
 * the process-wide license provider, which is a SignedCodeLicense by default.
 */
using System.Security.Cryptography;

namespace Talrinor
{
    internal struct LicenseStatus
    {
        public LicenseState State;
        public int Kind;
        public uint Serial;
        public bool IsValid { get { return State == LicenseState.Valid; } }
    }

    internal static class Licenses
    {
        public static ILicenseProvider Current = new SignedCodeLicense();
    }
}
