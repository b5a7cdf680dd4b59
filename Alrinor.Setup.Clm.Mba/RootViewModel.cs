using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Alrinor.Setup.Clm.Mba.Extensions;
using Alrinor.Setup.Clm.Mba.Models;
using Alrinor.Setup.Clm.Mba.Properties;
using Alrinor.Setup.Clm.Mba.UI.Resources;
using Alrinor.Setup.Clm.Mba.ViewModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using MessageBox = System.Windows.MessageBox;

using WpfApplication = System.Windows.Application;

namespace Alrinor.Setup.Clm.Mba
{
    /// <summary>
    /// Root of the page tree. It owns one instance of each page and a history stack whose top is
    /// the page on screen. It passes its bundle to the base constructor, which makes it its own
    /// Root.
    /// </summary>
    internal class RootViewModel : ViewModelBase
    {
        #region Fields

        private ICommand navigateNextCommand;
        private ICommand navigateBackCommand;
        private ICommand cancelCommand;
        private ICommand closeCommand;
        /// <summary>
        /// Navigation history. The top is the current page. Pages are pushed only through the
        /// CurrentViewModel setter and popped only by Back.
        /// </summary>
        private Stack<ViewModelBase> m_viewModelStack;

        #endregion

        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="RootViewModel"/> class.
        /// </summary>
        /// <param name="bundle">The bundle.</param>
        public RootViewModel(ClmBundle bundle)
            : base(bundle)
        {
            Bundle.Engine.LogMethod();
            m_viewModelStack = new Stack<ViewModelBase>();

            // Pages must exist before UpdateViewModel runs, because that call assigns one of them.
            // Each page takes Bundle from this root, and the base constructor has already set it.
            WelcomeViewModel = new WelcomeViewModel(this);
            UninstallViewModel = new UninstallViewModel(this);
            LicenseViewModel = new LicenseViewModel(this);
            InstallPathViewModel = new InstallPathViewModel(this);
            ProgressViewModel = new ProgressViewModel(this);
            CompleteViewModel = new CompleteViewModel(this);
            HelpViewModel = new HelpViewModel(this);

            // Bind the window before the first page push, because that push is what shows the
            // window.
            WpfApplication.Current.MainWindow.DataContext = this;
            // State changes after construction move pages through this handler. The
            // UpdateViewModel call below covers the state the bundle is already in.
            Bundle.PropertyChanged += Bundle_PropertyChanged;
            UpdateViewModel();
        }
        #endregion
        /// <summary>
        ///     Gets the welcome view model.
        /// </summary>
        /// <value>
        ///     The welcome view model.
        /// </value>
        public WelcomeViewModel WelcomeViewModel { get; private set; }
        /// <summary>
        ///     Gets the uninstall view model.
        /// </summary>
        /// <value>
        ///     The uninstall view model.
        /// </value>
        public UninstallViewModel UninstallViewModel { get; private set; }
        /// <summary>
        ///     Gets the license view model.
        /// </summary>
        /// <value>
        ///     The license view model.
        /// </value>
        public LicenseViewModel LicenseViewModel { get; private set; }
        /// <summary>
        ///     Gets the install path view model.
        /// </summary>
        /// <value>
        ///     The install path view model.
        /// </value>
        public InstallPathViewModel InstallPathViewModel { get; private set; }
        /// <summary>
        ///     Gets the progress view model.
        /// </summary>
        /// <value>
        ///     The progress view model.
        /// </value>
        public ProgressViewModel ProgressViewModel { get; private set; }
        /// <summary>
        ///     Gets the complete view model.
        /// </summary>
        /// <value>
        ///     The complete view model.
        /// </value>
        public CompleteViewModel CompleteViewModel { get; private set; }
        /// <summary>
        ///     Gets the help view model.
        /// </summary>
        /// <value>
        ///     The help view model.
        /// </value>
        public HelpViewModel HelpViewModel { get; private set; }


        #region Navigation

        
        /// <summary>
        /// Gets the current view model.
        /// </summary>
        /// <value>
        /// The current view model.
        /// </value>
        public ViewModelBase CurrentViewModel
        {
            get
            {
                if (m_viewModelStack.Count <= 0)
                    return null;

                return m_viewModelStack.Peek();
            }
            private set
            {
                // Assigning the page already on top does nothing: no duplicate entry and no second
                // Activate. Only the top is compared, so a page further down can be pushed again.
                if (value == CurrentViewModel) return;
                // Must be read before the push below, which makes the stack non-empty.
                bool firstTime = (CurrentViewModel == null);
                m_viewModelStack.Push(value);
                value.Activate();
                OnPropertyChanged("CurrentViewModel");
                if (firstTime)
                {
                    // The window is shown and the splash screen closed only on the first push, so
                    // the splash stays until a page can be displayed.
                    WpfApplication.Current.MainWindow.Show();
                    Bundle.Engine.CloseSplashScreen();
                }
            }
        }
        #endregion
        #region Commands
        /// <summary>
        ///     Gets the navigate next command.
        /// </summary>
        /// <value>
        ///     The navigate next command.
        /// </value>
        public ICommand NavigateNextCommand
        {
            get
            {
                if (navigateNextCommand == null)
                {
                    navigateNextCommand = new RelayCommand(param =>
                    {
                        // ExecuteNext runs first and can veto the move. InstallPathViewModel's
                        // ExecuteNext requests Bundle.Plan here.
                        if (!CurrentViewModel.ExecuteNext())
                            return;

                        // Welcome always leads to License, whatever the requested action.
                        if (CurrentViewModel == WelcomeViewModel)
                        {
                            CurrentViewModel = LicenseViewModel;
                            return;
                        }

                        if (CurrentViewModel == UninstallViewModel)
                        {
                            // Forces the action to Uninstall and plans. No page is pushed here;
                            // the next page comes from the InstallationState handler.
                            Bundle.RequestedAction = LaunchAction.Uninstall;
                            Bundle.Plan();
                            return;
                        }

                        // For any action other than Install or Uninstall, Next does nothing beyond
                        // ExecuteNext.
                        if (Bundle.RequestedAction == LaunchAction.Install)
                        {
                            UpdateInstallSequence(CurrentViewModel);
                        }
                        else if (Bundle.RequestedAction == LaunchAction.Uninstall)
                        {
                            Bundle.Plan();
                            return;
                        }
                    },
                    param => CurrentViewModel != null && CurrentViewModel.CanExecuteNext());
                }
                return navigateNextCommand;
            }
        }

        /// <summary>
        /// Install order: License, InstallPath, Progress, Complete. Any other page leaves the
        /// current page unchanged. If the state handler has already pushed Progress, the setter's
        /// same-page check prevents a second entry.
        /// </summary>
        public void UpdateInstallSequence(ViewModelBase currentViewModel)
        {
            if (currentViewModel == LicenseViewModel)
            {
                CurrentViewModel = InstallPathViewModel;
            }
            else if (currentViewModel == InstallPathViewModel)
            {
                CurrentViewModel = ProgressViewModel;
            }
            else if (currentViewModel == ProgressViewModel)
            {
                CurrentViewModel = CompleteViewModel;
            }
        }

        /// <summary>
        ///     Gets the navigate back command.
        /// </summary>
        /// <value>
        ///     The navigate back command.
        /// </value>
        public ICommand NavigateBackCommand
        {
            get
            {
                if (navigateBackCommand == null)
                {
                    navigateBackCommand = new RelayCommand(param =>
                    {
                        // Pops without calling Activate, so the page below reappears with the
                        // state it had. Back needs at least two entries, so the stack never
                        // becomes empty this way.
                        m_viewModelStack.Pop();
                        OnPropertyChanged("CurrentViewModel");
                    },
                                                           param =>
                                                           m_viewModelStack.Count > 1);
                }
                return navigateBackCommand;
            }
        }
        /// <summary>
        ///     Gets the close command.
        /// </summary>
        /// <value>
        ///     The close command.
        /// </value>
        public ICommand CloseCommand
        {
            get
            {
                if (closeCommand == null)
                {
                    closeCommand = new RelayCommand(param => WpfApplication.Current.MainWindow.Close());
                }
                return closeCommand;
            }
        }
        /// <summary>
        ///     Gets the cancel command.
        /// </summary>
        /// <value>
        ///     The cancel command.
        /// </value>
        public ICommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand(param =>
                    {
                        // The lock is held while the modal prompt is open, so other code locking
                        // ProgressViewModel waits until the user answers.
                        lock (ProgressViewModel)
                        {
                            // Retrieve the MainWindow
                            var MainWindow = WpfApplication.Current.MainWindow;

                            // Without a main window, no prompt appears and Cancelled keeps
                            // its value.
                            if (MainWindow != null)
                            {
                                // Ask the user if he true wants to cancel.
                                Cancelled = ((MessageBoxResult.Yes) == MessageBox.Show(MainWindow,
                                                                                       Strings.Cancel_Message, Strings.Productname,
                                                                                       MessageBoxButton.YesNo,
                                                                                       MessageBoxImage.Stop));


                                // After a confirmed cancel the progress page's cancel button is
                                // disabled. Answering No leaves it enabled.
                                ProgressViewModel.CancelEnabled = !Cancelled;
                            }
                        }
                    },
                                                      param => Bundle.InstallationState == InstallationState.Applying);
                }
                return cancelCommand;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the cancel button should be enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if [cancel enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool CancelEnabled { get { return CancelCommand.CanExecute(this); } }

        #endregion
        #region Model Properties

        /// <summary>
        /// Gets or sets a value indicating whether [canceled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [canceled]; otherwise, <c>false</c>.
        /// </value>
        public bool Cancelled
        {
            get { return Bundle.Cancelled; }
            // The flag lives on the bundle. This property forwards it and raises change
            // notification.
            set { SetProperty(value, "Cancelled", newValue => Bundle.Cancelled = newValue); }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Handles the PropertyChanged event of the Bundle control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void Bundle_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Bundle.Engine.LogMethod();
            // Only InstallationState changes move pages. Other bundle property changes are ignored
            // here.
            if (e.PropertyName == "InstallationState")
            {
                UpdateViewModel();
            }
        }

        /// <summary>
        /// Updates the view model.
        /// </summary>
        private void UpdateViewModel()
        {
            // The page follows the bundle state. States not listed leave the current page as it
            // is.
            switch (Bundle.InstallationState)
            {
                case InstallationState.Initializing:
                case InstallationState.Initialized:
                    // The start page is chosen only when nothing is shown yet, so reaching
                    // Initialized later does not reset navigation. A Burn ARP resume opens the
                    // uninstall page; every other launch opens the welcome page.
                    if (CurrentViewModel == null)
                    {
                        CurrentViewModel = (Bundle.Command.Resume != ResumeType.Arp) ? WelcomeViewModel : UninstallViewModel;
                    }
                    break;
                case InstallationState.Applying:
                    // Pushing a page that is already on top is a no-op in the setter.
                    CurrentViewModel = ProgressViewModel;
                    break;
                case InstallationState.Finished:
                    CurrentViewModel = CompleteViewModel;
                    break;
                case InstallationState.ShowHelp:
                    CurrentViewModel = HelpViewModel;
                    break;
            }
        }
        #endregion
    }
}
