/*
 * Chooses the headline and body text for the final wizard page from the bundle's state after a
 * run. CompleteHeadline and CompleteInstructions both switch on Bundle.ErrorCode. The private
 * properties they delegate to then refine the text by Bundle.RequestedAction (uninstall versus
 * anything else) and, for failures, by Bundle.DetectResult. Nothing is cached: each getter reads
 * the bundle again, so the text matches what the bundle holds when the view reads it, for example
 * after RootViewModel switches to this page once the installation state reaches Finished.
 */
using System.Text;
using Alrinor.Setup.Clm.Mba.UI.Resources;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Alrinor.Setup.Clm.Mba.Models;

namespace Alrinor.Setup.Clm.Mba.ViewModel
{
    internal class CompleteViewModel : ViewModelBase
    {
        #region Initializers
        /// <summary>
        /// Initializes a new instance of the <see cref="CompleteViewModel" /> class.
        /// </summary>
        /// <param name="rootViewModel">The root view model.</param>
        public CompleteViewModel(RootViewModel rootViewModel) : base(rootViewModel) { }
        #endregion

        #region Overrides


        /// <summary>
        /// Gets the success headline.
        /// </summary>
        /// <value>
        /// The success headline.
        /// </value>
        public string CompleteHeadline
        {
            // Only the three success codes give the success headline, so a reboot still counts as
            // success here. Every code other than a user cancel, including WindowsUpdatesPending
            // and WindowsHotfixRequired, falls to the failure headline.
            get
            {
                switch(Bundle.ErrorCode)
                {
                    case ErrorCode.Success:
                    case ErrorCode.SuccessRebootRequired:
                    case ErrorCode.SuccessRebootInitiated:
                        return SuccessHeader;
                    // A cancel has its own branch, but it resolves to the install-failure headline
                    // text whatever action was requested.
                    case ErrorCode.UserCancelled:
                        return UserCancelledHeader;
                    default:
                        return FailedHeader;
                }   
            }
        }

        /// <summary>
        /// Gets the complete body.
        /// </summary>
        /// <value>
        /// The complete body.
        /// </value>
        public string CompleteInstructions
        {
            // Unlike the headline, each success code has its own body text, so a run ending with
            // SuccessRebootRequired shows the success headline above the restart-required body.
            get
            {
                switch (Bundle.ErrorCode)
                {
                    case ErrorCode.Success:
                        return SuccessMessage;
                    case ErrorCode.UserCancelled:
                        return UserCancelledMessage;
                    case ErrorCode.WindowsUpdatesPending:
                        return WindowsUpdatesPendingMessage;
                    case ErrorCode.SuccessRebootInitiated:
                        return SuccessRebootInitiatedMessage;
                    case ErrorCode.SuccessRebootRequired:
                        return SuccessRebootRequiredMessage;
                    case ErrorCode.InvalidCommandLine:
                        // When the command-line failure comes with a ShortcutsConflict detect
                        // result, this specific message replaces the list of wrong properties.
                        if (Bundle.DetectResult == DetectResult.ShortcutsConflict)
                        {
                            return Strings.OnlySingleShortcutAllowed;
                        }
                        return InvalidCommandLineMessage;
                    case ErrorCode.WindowsHotfixRequired:
                        return WindowsHotfixRequiredMessage;
                    // Any other code, Failed among them, goes to FailedMessage, which looks at the
                    // detect result before the requested action.
                    default:
                        return FailedMessage;
                } 
            }
        }


        /// <summary>
        /// Uninstall gets its own wording; install and every other requested action share the
        /// install headline.
        /// </summary>
        private string SuccessHeader
        {
            get
            {
                if (Bundle.RequestedAction == LaunchAction.Uninstall)
                {
                    return Strings.Complete_Headline_Uninstall;
                }
                else
                {
                    return Strings.Complete_Headline;
                }
            }

        }

        private string SuccessMessage
        {
            get
            {
                if (Bundle.RequestedAction == LaunchAction.Uninstall)
                {
                    return Strings.Complete_Instructions_Uninstall;
                }
                else
                {
                    return Strings.Complete_Instructions;
                }
            }
        }

        private string UserCancelledHeader
        {
            get { return Strings.CompleteFailed_Headline; }
        }

        private string UserCancelledMessage
        {
            get { return Strings.CompleteCanceled_Instructions; }
        }

        private string InvalidCommandLineMessage
        {
            get {
                // Each property is followed by ", ", so the list ends with a separator: properties
                // A and B give "A, B, ". An empty list puts nothing into the Invalid_CommandLine
                // format.
                StringBuilder wrongProperties = new StringBuilder();
                foreach (string property in Bundle.WrongCommandLineProperties)
                {
                    wrongProperties.AppendFormat("{0}{1}", property, ", ");
                }
                return string.Format(Strings.Invalid_CommandLine, wrongProperties); 
            }
        }

        private string WindowsHotfixRequiredMessage
        {
            get
            {
                // Each hotfix id gets a leading newline, so ids X and Y give a newline, X, a
                // newline, Y, and the list starts on a fresh line; with no ids the placeholder
                // gets an empty string.
                var idString = "";
                foreach (var hotfixId in Bundle.HotfixIds)
                {
                    idString += string.Format("\n{0}", hotfixId);
                }
                return string.Format(Strings.WindowsHotfixesMissing, idString);
            }
        }

		private string WindowsUpdatesPendingMessage
		{
			get
			{
				return Strings.WindowsPendingUpdatesDetected;
			}
		}

        private string SuccessRebootInitiatedMessage
        {
            get
            {
                return Strings.RestartRequiredOnVcRedist;
            }
        }

        private string SuccessRebootRequiredMessage
        {
            get
            {
                return Strings.RestartRequired;
            }
        }

        private string FailedHeader
        {
            get 
            {
                if (Bundle.RequestedAction == LaunchAction.Uninstall)
                {
                    return Strings.CompleteFailed_Headline_Uninstall;
                }
                else
                {
                    return Strings.CompleteFailed_Headline;
                }
            }
        }

        private string FailedMessage
        {
            get
            {
                // Detection outcomes take precedence over the action, so a blocked downgrade shows
                // the downgrade warning even when an uninstall was requested. The text splits into
                // uninstall and install failure wording only when none of the listed detect
                // results applies.
                switch (Bundle.DetectResult)
                {
                    case DetectResult.PackageDowngradeRequired:
                    case DetectResult.BundleDowngradeRequired:
                        return Strings.Downgrade_Warning;
                    case DetectResult.BundleUninstallRequired:
                        return Strings.BundleUninstallRequired;
                    case DetectResult.LaunchConditionFailed:
                        return Strings.LaunchCondtionFailed;
                    case DetectResult.RebootConditionFailed:
                        return Strings.RebootConditionFailed;
                    default:
                        if (Bundle.RequestedAction == LaunchAction.Uninstall)
                        {
                            return Strings.CompleteFailed_Instructions_Uninstall;
                        }
                        else
                        {
                            return Strings.CompleteFailed_Instructions; 
                        }
                }
            }
        }
        #endregion
    }
}
