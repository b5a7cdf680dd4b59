namespace Alrinor.Setup.Clm.Mba.ViewModel
{
    /// <summary>
    /// No page-specific behaviour. It is shown when the bundle state is ShowHelp, and Next stays
    /// enabled through the base default.
    /// </summary>
    internal class HelpViewModel : ViewModelBase
    {
        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="HelpViewModel"/> class.
        /// </summary>
        /// <param name="rootViewModel">The root view model.</param>
        public HelpViewModel(RootViewModel rootViewModel)
            : base(rootViewModel)
        { }
        #endregion
    }
}
