/*
 * Enumerates setup progress states; None, the first case, is the zero default.
 */
namespace Alrinor.Setup.Clm.Mba.Models
{
    internal enum InstallationState
    {
        #region Enumeration of Cases

        None,
        Initializing,
        Initialized,
        Applying,
        Finished,
        ShowHelp

        #endregion
    }
}
