/*
 * Outcomes of a license check or activation; StateText in App words each one.
 */
namespace Talrinor
{
    internal enum LicenseState
    {
        None,
        NotAvailable,
        Invalid,
        Revoked,
        Valid
    }
}
