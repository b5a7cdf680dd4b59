namespace Alrinor.Setup.Clm.Mba.ViewModel
{
    /// <summary>
    /// License page. Acceptance is stored on the bundle, so Back and Next keep the choice.
    /// </summary>
    internal class LicenseViewModel : ViewModelBase
    {
        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseViewModel" /> class.
        /// </summary>
        /// <param name="rootViewModel">The root view model.</param>
        public LicenseViewModel(RootViewModel rootViewModel) : base(rootViewModel) { }
        #endregion

        #region Overrides

        public override bool CanExecuteNext()
        {
            // Next stays disabled until LicenseAccepted is true.
            return LicenseAccepted;
        }
        #endregion

        #region Model Properties

        /// <summary>
        ///     Gets or sets a value indicating whether [license accepted].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [license accepted]; otherwise, <c>false</c>.
        /// </value>
        public bool LicenseAccepted
        {
            get { return Bundle.LicenseAccepted; }
            set { SetProperty(value, "LicenseAccepted", newValue => Bundle.LicenseAccepted = newValue); }
        }
        #endregion
    }
}
