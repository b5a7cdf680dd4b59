/*
 * Adds package-id checks to two bootstrapper event argument types, so handlers can test which
 * package an event concerns.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Alrinor.Setup.Clm.Mba.Extensions
{
    internal static class EventArgsExtensions
    {
        #region Internal Methods

        public static bool IsPackageId(this DetectPackageCompleteEventArgs e, string packageId)
        {
            // Ordinal comparison is case-sensitive, so "Pkg" and "pkg" differ.
            return e.PackageId.Equals(packageId, StringComparison.Ordinal);
        }

        public static bool IsPackageId(this PlanPackageBeginEventArgs e, string packageId)
        {
            return e.PackageId.Equals(packageId, StringComparison.Ordinal);
        }

        #endregion Internal Methods
    }
}
