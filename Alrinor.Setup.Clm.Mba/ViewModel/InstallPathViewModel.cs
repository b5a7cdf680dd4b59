using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Application = System.Windows.Application;
using Alrinor.Setup.Clm.Mba.UI.Resources;

namespace Alrinor.Setup.Clm.Mba.ViewModel
{
    /// <summary>
    /// Install folder page. It edits Bundle.RootInstallFolder directly, and Next depends on
    /// IsValid.
    /// </summary>
    internal class InstallPathViewModel : ViewModelBase
    {
        #region Fields
        private ICommand selectFolderCommand;
        private string errormessage;
        #endregion

        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="InstallPathViewModel" /> class.
        /// </summary>
        /// <param name="rootViewModel">The root view model.</param>
        public InstallPathViewModel(RootViewModel rootViewModel)
            : base(rootViewModel) { }
        #endregion

        #region Properties
        /// <summary>
        ///     Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid { get; set; }

        /// <summary>
        ///     Gets or sets the root directory.
        /// </summary>
        /// <value>
        ///     The root directory.
        /// </value>
        public string RootDirectory
        {
            // Reading the path can set IsValid to true but never to false. A valid bundle default
            // therefore enables Next without any edit. Only UpdateErrorMessage clears IsValid.
            get
            {
                // Verify that the current RootInstallDirectory in the bundle is valid.
                if (Validation.IsPathValid(Bundle.RootInstallFolder))
                    IsValid = true;
                return Bundle.RootInstallFolder;
            }
            set
            {
                // UpdateErrorMessage re-reads RootDirectory, so it must run after the new value is
                // stored in the bundle.
                SetProperty(value, "RootDirectory", newValue => Bundle.RootInstallFolder = newValue,
                            UpdateErrorMessage);
            }
        }

        /// <summary>
        ///     Gets the error message.
        /// </summary>
        /// <value>
        ///     The error message.
        /// </value>
        public string ErrorMessage
        {
            get { return errormessage; }
            set { SetProperty(value, "ErrorMessage", ref errormessage); }
        }
        #endregion

        #region Commands
        /// <summary>
        ///     Gets the select folder command.
        /// </summary>
        /// <value>
        ///     The select folder command.
        /// </value>
        public ICommand SelectFolderCommand
        {
            get
            {
                if (selectFolderCommand == null)
                {
                    selectFolderCommand = new RelayCommand(param =>
                    {
                        var folderBrowserDialog = new FolderBrowserDialog();
                        // The dialog opens at the current folder. Only OK writes back, so
                        // cancelling leaves the path and error message unchanged.
                        folderBrowserDialog.SelectedPath = RootDirectory;
                        folderBrowserDialog.ShowNewFolderButton = true;

                        // Retrieve the MainWindow
                        var MainWindow = Application.Current.MainWindow as IWin32Window;

                        // Open the FolderBrowserDialog.
                        if (folderBrowserDialog.ShowDialog(MainWindow) == DialogResult.OK)
                        {
                            RootDirectory = folderBrowserDialog.SelectedPath;
                        }
                    });
                }
                return selectFolderCommand;
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        ///     Update error message.
        /// </summary>
        public void UpdateErrorMessage()
        {
            if (!Validation.IsPathValid(RootDirectory))
            {
                IsValid = false;
                ErrorMessage = Strings.Destination_Invalid;
            }
            else
            {
                IsValid = true;
                // An empty string clears the shown error while keeping the property non-null.
                ErrorMessage = string.Empty;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance can navigate next.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance can navigate next; otherwise, <c>false</c>.
        /// </value>
        public override bool CanExecuteNext()
        {
            // IsValid is false at construction, so Next stays disabled until the getter or
            // UpdateErrorMessage sets it.
            return IsValid;
        }

        /// <summary>
        ///     Performs the actions required for InstallPath.
        /// </summary>
        /// <returns></returns>
        public override bool ExecuteNext()
        {
            // Set the current settings
            Bundle.Plan();
            // Always true, so Root moves to ProgressViewModel right after Plan is requested.
            return true;
        }
        #endregion
    }
}
