/*
 * Backs the welcome page, showing the install instructions and a status message for each running
 * bundle check. The constructor subscribes to the bundle's PropertyChanged event. Its handler
 * copies the bundle's running flags for the hotfix and pending-Windows-updates checks into this
 * model's own flags. Each flag's setter raises a change for the matching message, so the view
 * refreshes that text.
 */
using Alrinor.Setup.Clm.Mba.Extensions;
using Alrinor.Setup.Clm.Mba.Models;
using Alrinor.Setup.Clm.Mba.UI.Resources;

using System.ComponentModel;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Alrinor.Setup.Clm.Mba.ViewModel
{
    internal class WelcomeViewModel : ViewModelBase
    {
        #region private variables

        private string m_welcomeInstruction;
        private bool m_hotfixCheckStarted;
        private bool m_windowsUpdatesPendingCheckStarted;
        #endregion

        #region constructor
        public WelcomeViewModel(RootViewModel rootViewModel)
				: base(rootViewModel)
        {
            // The subscription is never removed here, so the bundle keeps a reference to this
            // model.
            Bundle.PropertyChanged += Bundle_PropertyChanged;
        }

        private void Bundle_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Bundle.Engine.LogMethod();

            // Events for other property names fall through both checks and change nothing.
            if (e.PropertyName == nameof(Bundle.HotfixCheckRunning))
            {
                HotfixCheckStarted = Bundle.HotfixCheckRunning;
            }

            if (e.PropertyName == nameof(Bundle.WindowsUpdatesPendingCheckRunning))
            {
                WindowsUpdatesPendingCheckStarted = Bundle.WindowsUpdatesPendingCheckRunning;
            }
        }

#endregion

#region Properties

        public string WelcomeInstructions
        {
            get
            {
                // For any action other than Install, the field is not assigned here and keeps its
                // earlier value, which is null if Install was never seen.
                if (Bundle.RequestedAction == LaunchAction.Install)
                    m_welcomeInstruction = Strings.Welcome_Instructions;

                return m_welcomeInstruction;
            }
        }

        public string CheckHotfixMessage
        {
            get
            {
                // An empty string rather than null hides the message while no check is running.
                return HotfixCheckStarted ? Strings.HotfixCheckRunning : string.Empty;
            }
        }

        public bool HotfixCheckStarted
        {
            get => m_hotfixCheckStarted;
            // The callback raises a change for CheckHotfixMessage, whose text is derived from this
            // flag.
            set => SetProperty(value, nameof(HotfixCheckStarted), ref m_hotfixCheckStarted, () =>
            {
                OnPropertyChanged(nameof(CheckHotfixMessage));
            });
        }

        public string CheckWindowsUpdatesPendingMessage
        {
            get
            {
                return WindowsUpdatesPendingCheckStarted ? Strings.WindowsUpdatesPendingCheckRunning : string.Empty;
            }
        }

        public bool WindowsUpdatesPendingCheckStarted
        {
            get => m_windowsUpdatesPendingCheckStarted;
            set => SetProperty(value, nameof(WindowsUpdatesPendingCheckStarted), ref m_windowsUpdatesPendingCheckStarted, () =>
            {
                OnPropertyChanged(nameof(CheckWindowsUpdatesPendingMessage));
            });
        }
        #endregion

        #region public methods
        /// <summary>
        /// Next stays disabled while the bundle is still Initializing.
        /// </summary>
        public override bool CanExecuteNext()
		{
            return Bundle.InstallationState != InstallationState.Initializing;
        }
		#endregion
	}
}
