/*
 * Gives named outcomes numeric codes, mostly decimal values with their hex form noted beside them.
 */
namespace Alrinor.Setup.Clm.Mba.Models
{
    internal enum ErrorCode
    {
        #region Enumeration of Cases

        WindowsHotfixRequired = 0xF087,
        /// <summary>
        /// 0x80240035 exceeds int.MaxValue, so an unchecked cast stores it as a negative int.
        /// </summary>
        WindowsUpdatesPending = unchecked((int)0x80240035),
        RunningApplications = 15618, // 0x00003D02
        Success = 0x00000000,
        UserCancelled = 1223, // 0x000004C7
        DowngradeNotPossible = 1265, // 0x000004F1
        DetectRebootRequired = 350, // 0x0000015E
        Failed = 1603, // 0x00000643
        InvalidCommandLine = 1639, // 0x00000667
        SuccessRebootInitiated = 1641, // 0x00000669
        SuccessRebootRequired = 3010, // 0x00000BC2
        UnsupportedUpgrade = 1638 // 0x00000666

        #endregion Enumeration of Cases
    }
}
