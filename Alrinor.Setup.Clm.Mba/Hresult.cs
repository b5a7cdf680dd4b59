/*
 * Treats an integer status as success when non-negative, as HRESULT codes do.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace Alrinor.Setup.Clm.Mba
{
    internal class Hresult
    {
        public static bool Succeeded(int status)
        {
            return status >= 0;
        }

        public static bool Failed(int status)
        {
            return !Succeeded(status);
        }
    }
}
