using Alrinor.Setup.Clm.Mba.UI.Resources;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Alrinor.Setup.Clm.Mba.ViewModel
{
    /// <summary>
    /// Progress page. A confirmed cancel reaches the engine here: the progress callbacks answer
    /// Cancel once Bundle.Cancelled is set. RequestedAction picks install or uninstall wording.
    /// </summary>
    internal class ProgressViewModel : ViewModelBase
    {
        #region Fields
        private bool m_cancelEnabled = true;
        #endregion

        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressViewModel" /> class.
        /// </summary>
        /// <param name="rootViewModel">The root view model.</param>
        public ProgressViewModel(RootViewModel rootViewModel)
            : base(rootViewModel)
        {
            Bundle.Bootstrapper.CacheAcquireProgress += Bootstrapper_Progress;
            Bundle.Bootstrapper.ExecuteProgress += Bootstrapper_Progress;
            Bundle.Bootstrapper.Progress += Bootstrapper_Progress;
        }
        #endregion

        #region Properties
        /// <summary>
        ///     Gets or sets a value indicating whether the cancel button is enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> until a cancel has been confirmed.
        /// </value>
        public bool CancelEnabled
        {
            get { return m_cancelEnabled; }
            // CanceledMessage is computed from this flag, so its change notice is raised here.
            set => SetProperty(value, nameof(CancelEnabled), ref m_cancelEnabled, () =>
            {
                OnPropertyChanged(nameof(CanceledMessage));
            });
        }

        /// <summary>
        /// Gets the progress headline.
        /// </summary>
        public string ProgressHeadline
        {
            get
            {
                return Bundle.RequestedAction == LaunchAction.Uninstall
                    ? Strings.Progress_Headline_Uninstall : Strings.Progress_Headline;
            }
        }

        /// <summary>
        /// Gets the progress instructions.
        /// </summary>
        public string ProgressInstructions
        {
            get
            {
                return Bundle.RequestedAction == LaunchAction.Uninstall
                    ? Strings.Progress_Instructions_Uninstall : Strings.Progress_Instructions;
            }
        }

        /// <summary>
        /// Gets the text shown once a cancel is confirmed; empty until then.
        /// </summary>
        public string CanceledMessage
        {
            get
            {
                // An empty string hides the note until a cancel is confirmed.
                if (CancelEnabled)
                {
                    return string.Empty;
                }
                return Bundle.RequestedAction == LaunchAction.Uninstall
                    ? Strings.Canceled_Message_Uninstall : Strings.Canceled_Message;
            }
        }
        #endregion

        #region Private Methods
        private void Bootstrapper_Progress(object sender, ResultEventArgs e)
        {
            // RootViewModel.CancelCommand holds this lock while the user is asked, so the engine
            // waits here for the answer.
            lock (this)
            {
                if (Bundle.Cancelled)
                {
                    e.Result = Result.Cancel;
                }
            }
        }
        #endregion
    }
}
