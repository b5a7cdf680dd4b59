/*
 * Allows the uninstall page to move on only after the bundle's installation state is no longer
 * Initializing.
 */
using Alrinor.Setup.Clm.Mba.Models;

namespace Alrinor.Setup.Clm.Mba.ViewModel
{
	internal class UninstallViewModel : ViewModelBase
	{
		public UninstallViewModel(RootViewModel rootViewModel)
			: base(rootViewModel)
		{
		}

		public override bool CanExecuteNext()
		{
			return Bundle.InstallationState != InstallationState.Initializing;
		}
	}
}
