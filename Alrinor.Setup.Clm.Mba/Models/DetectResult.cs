/*
 * Enumerates detection outcomes, with None first as the zero default and each other case naming a
 * specific condition found.
 */
namespace Alrinor.Setup.Clm.Mba.Models
{
    internal enum DetectResult
    {
        #region Enumeration of Cases

        None,
        WindowsHotfixRequired,
        WindowsUpdatesPending,
        RunningApplications,
        BundleDowngradeRequired,
        BundleUninstallRequired,
        PackageDowngradeRequired,
        LaunchConditionFailed,
        RebootConditionFailed,
        ParseCommandLineFailed,
        ShortcutsConflict

        #endregion
    }
}
