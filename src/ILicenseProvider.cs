/*
 * Declares checking a stored license and activating a typed code, each given a set of revoked
 * numbers.
 */
using System.Collections.Generic;

namespace Talrinor
{
    // ライセンスの確認と認証
    internal interface ILicenseProvider
    {
        LicenseStatus Check(ISet<uint> revoked);

        LicenseStatus Activate(string input, ISet<uint> revoked);
    }
}
