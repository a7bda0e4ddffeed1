/*
 * The licence checks LicenseManager implements: validity and expiry.
 */
using System;

namespace JalraNo.Feedsource.Provider
{
    public interface ILicenseManager
    {
        bool IsLicenseValid();

        DateTime GetLicenseExiry();
    }
}
