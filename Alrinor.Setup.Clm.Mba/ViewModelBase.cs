using Alrinor.Setup.Clm.Mba.Models;

namespace Alrinor.Setup.Clm.Mba
{
    /// <summary>
    /// This is the base class for all view models
    /// </summary>
    internal abstract class ViewModelBase : PropertyNotifyBase
    {
        #region Properties

        /// <summary>
        /// Gets the root.
        /// </summary>
        /// <value>
        /// The root.
        /// </value>
        public RootViewModel Root { get; private set; }
        /// <summary>
        /// Gets the bundle.
        /// </summary>
        /// <value>
        /// The bundle.
        /// </value>
        public ClmBundle Bundle { get; private set; }
        #endregion

        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        /// <param name="bundle">The bundle.</param>
        protected ViewModelBase(ClmBundle bundle)
        {
            // Only RootViewModel may use this constructor. The cast throws InvalidCastException
            // for any other subclass.
            Root = (RootViewModel) this;
            Bundle = bundle;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        /// <param name="rootViewModel">The root view model.</param>
        protected ViewModelBase(RootViewModel rootViewModel)
        {
            // Child pages share the root's bundle, so the root must have Bundle set before any
            // child is built.
            Root = rootViewModel;
            Bundle = rootViewModel.Bundle;
        }
        #endregion

        #region Navigation


        /// <summary>
        /// Activates this instance.
        /// </summary>
        public virtual void Activate() { }

        /// <summary>
        /// Determines whether this instance can execute next.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance can execute next; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool CanExecuteNext()
        {
            // By default Next is always enabled.
            return true;
        }

        /// <summary>
        /// Executes the next.
        /// </summary>
        /// <returns></returns>
        public virtual bool ExecuteNext()
        {
            // Returning false keeps the current page. The default lets navigation proceed.
            return true;
        }

        #endregion
    }
}
