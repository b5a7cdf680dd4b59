/*
 * Drives a WiX bootstrapper engine through detect, plan and apply. It turns engine events into a
 * bindable InstallationState, a DetectResult and an ErrorCode, and the ErrorCode also becomes the
 * bootstrapper's exit code. Start begins detection. DetectBegin runs blocking prerequisite checks
 * (minimum installed product version, server hotfixes, pending Windows updates), and the
 * related-bundle and related-package handlers flag downgrades. DetectComplete then evaluates
 * launch conditions, asks blocking processes to close, copies registry and command line values
 * into engine variables and maps any failure to an ErrorCode. A clean detect leads to Plan, either
 * at once or later from the UI; PlanComplete starts Apply and ApplyComplete settles the final
 * code. Reaching Finished without a full or passive UI shuts the application down.
 */
using DetectRunningFlexera;
using Alrinor.Setup.Clm.Mba.Extensions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using Alrinor.Setup.Clm.Mba.UI.Resources;
using BootstrapperResult = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result;

namespace Alrinor.Setup.Clm.Mba.Models
{
    /// <summary>
    /// Holds the bundle's installation state for binding and reacts to engine callbacks. Several
    /// callbacks hop onto the WPF dispatcher before touching state, because property changes raise
    /// notifications that bound UI may consume.
    /// </summary>
    internal class ClmBundle : PropertyNotifyBase
    {
        /// <summary>
        /// Names of engine variables whose contents are condition expressions; DetectComplete
        /// evaluates them with Engine.EvaluateCondition rather than using them as flags.
        /// </summary>
        const string LaunchConditionVariable = "LaunchCondition";
        const string LaunchConditionRebootRequiredVariable = "LaunchConditionRebootRequired";
        const string RootInstallFolderVariable = "RootInstallFolder";
        /// <summary>
        /// Compared case-insensitively with the formatted VersionNT variable; only an exact match
        /// triggers the server hotfix check.
        /// </summary>
        const string VersionNT_630 = "6.3.0.0";
        const string WindowsFirewallService = "MpsSvc";

        InstallationState m_installationState;
        LaunchAction m_requestedAction;
        bool m_cancelled;
        bool m_licenseAccepted;
        ErrorCode m_errorCode;
        DetectResult m_detectResult;
        int m_result;
        bool m_firstPackageDetected;
        bool m_hotfixCheckRunning;
        bool m_windowsUpdatesPendingCheckRunning;
        /// <summary>
        /// Starts true and is cleared when a related bundle is detected, on uninstall, or on an
        /// install resumed from the programs list (Resume == Arp).
        /// </summary>
        bool m_isNotMajorUpgrade = true;
        ErrorCode m_ActivationServiceError;
        /// <summary>
        /// Parallel to productVersions: the upgrade code at index i is checked against the minimum
        /// version at index i in DetectBegin, so both lists must keep the same length and order.
        /// </summary>
        private List<string> productUpgradeCodes = new List<string>() { "{53D1AF06-B7BB-427C-AA7D-7A518049F514}"};
        private List<System.Version> productVersions = new List<System.Version>() { new System.Version ("11.11") };

        /// <summary>
        /// Wires all engine event handlers once. RequestedAction is taken from the command line
        /// unless help was requested, in which case it stays at its default value.
        /// </summary>
        public ClmBundle(ClmBa bootstrapper)
        {
            Bootstrapper = bootstrapper;
            WrongCommandLineProperties = new List<string>();

            if (Command.Action == LaunchAction.Help)
            {
                InstallationState = InstallationState.ShowHelp;
            }
            else
            {
                RequestedAction = Command.Action;
                InstallationState = InstallationState.None;
            }

            // Read once at construction; Start uses it to skip a repeated install in non-full UIs,
            // and the downgrade checks ignore downgrades when the bundle is already installed.
            IsInstalled = Engine.EvaluateCondition("WixBundleInstalled");
            Version = Engine.GetVersion("WixBundleVersion");

            // Subscribing to its own notifications lets any change of InstallationState to
            // Finished trigger the automatic shutdown in ClmBundle_PropertyChanged, whichever
            // handler sets it.
            PropertyChanged += ClmBundle_PropertyChanged;
            bootstrapper.DetectBegin += bootstrapper_DetectBegin;
            bootstrapper.DetectRelatedBundle += bootstrapper_DetectRelatedBundle;
            bootstrapper.DetectRelatedMsiPackage += bootstrapper_DetectRelatedMsiPackage;
            bootstrapper.DetectPackageBegin += bootstrapper_DetectPackageBegin;
            bootstrapper.DetectPackageComplete += bootstrapper_DetectPackageComplete;
            bootstrapper.DetectComplete += bootstrapper_DetectComplete;
            bootstrapper.PlanPackageBegin += bootstrapper_PlanPackageBegin;
            bootstrapper.PlanRelatedBundle += bootstrapper_PlanRelatedBundle;
            bootstrapper.PlanComplete += bootstrapper_PlanComplete;
            bootstrapper.ApplyBegin += Bootstrapper_ApplyBegin;
            bootstrapper.ApplyComplete += bootstrapper_ApplyComplete;
            bootstrapper.Error += bootstrapper_Error;
            bootstrapper.ExecuteMsiMessage += bootstrapper_ExecuteMsiMessage;
            bootstrapper.ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;
        }

        /// <summary>
        /// Entry point after the UI is ready. Help mode never reaches detection; every other path
        /// ends in BeginDetect.
        /// </summary>
        public void Start()
        {
            if (InstallationState == InstallationState.ShowHelp)
            {
                // Nothing to do when we have to show the help. With a full or passive UI the help
                // page stays until it is closed; without a window the application is shut down at
                // once.
                if (Command.Display != Display.Full && Command.Display != Display.Passive)
                {
                    Application.Current.Shutdown();
                }
                return;
            }

            // With a full UI nothing is skipped here and the page can tell the user instead.
            // Otherwise the skip is logged, the message is recorded in the XML log, and the engine
            // is asked to quit with Success.
            if (IsInstalled && InstallRequested)
            {
                if (Command.Display != Display.Full)
                {
                    Engine.Log("Installation skipped. The same setup is already installed.");
                    Bootstrapper.XmlLog.ErrorMessage = Alrinor.Setup.Clm.Mba.UI.Resources.Strings.SetupAlreadyInstalled;
                    Bootstrapper.QuitEngine((int)ErrorCode.Success);
                }
            }

            BeginDetect();
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it re-invokes itself synchronously on the
        /// dispatcher, so the resets and Engine.Plan always run there.
        /// </summary>
        public void Plan()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(new Action(() => Plan()));
                return;
            }
            Engine.LogMethod(RequestedAction);
            // These are reset before planning because PlanComplete and ApplyComplete write them
            // from scratch; a stale Cancelled would otherwise turn the next apply into
            // UserCancelled.
            Cancelled = false;
            ErrorCode = ErrorCode.Success;
            Result = 0;

            Engine.Plan(RequestedAction);
        }

        public ClmBa Bootstrapper { get; private set; }

        public Command Command => Bootstrapper.Command;

        public LaunchAction RequestedAction
        {
            get { return m_requestedAction;  }
            set
            {
                // Also copies the action into the bootstrapper object, so the two never disagree.
                SetProperty(value, nameof(RequestedAction),
                    (ra) => { m_requestedAction = ra; Bootstrapper.RequestedAction = ra;  });
            }
        }
        public bool InstallRequested => RequestedAction == LaunchAction.Install;
        public bool UninstallRequested => RequestedAction == LaunchAction.Uninstall;

        public Engine Engine => Bootstrapper.Engine;

        public InstallationState InstallationState
        {
            get { return m_installationState; }
            set { SetProperty(value, nameof(InstallationState), ref m_installationState); }
        }

        public bool Cancelled
        {
            get { return m_cancelled; }
            set { SetProperty(value, nameof(Cancelled), ref m_cancelled); }
        }

        public ErrorCode ErrorCode
        {
            get { return m_errorCode; }
            // Every assignment also updates the bootstrapper's exit code, so the last ErrorCode
            // written is what the process returns.
            set { SetProperty(value, nameof(ErrorCode), (ec) => { m_errorCode = ec; Bootstrapper.ExitCode = (int)ec; }); }
        }

        /// <summary>
        /// Integer form of the current ErrorCode, read from the field, so it matches the value last
        /// pushed to Bootstrapper.ExitCode.
        /// </summary>
        public int ExitCode => (int)m_errorCode;

        /// <summary>
        /// Write-once until reset: a value is accepted only while the current one is None, or when
        /// clearing to None. For example, if DetectBegin stores WindowsHotfixRequired, a later
        /// BundleDowngradeRequired is ignored, so the first detected failure decides the ErrorCode.
        /// BeginDetect clears it.
        /// </summary>
        public DetectResult DetectResult
        {
            get { return m_detectResult; }
            set
            {
                if ((m_detectResult == DetectResult.None) || (value == DetectResult.None))
                {
                    SetProperty(value, nameof(DetectResult), ref m_detectResult);
                }
            }
        }

        public int Result
        {
            get { return m_result; }
            set { SetProperty(value, nameof(Result), ref m_result); }
        }

        /// <summary>
        /// List of wrong command line properties.
        /// </summary>
        public IList<string> WrongCommandLineProperties { get; set; }
        public List<string> HotfixIds { get; set; }
        public string RunningApps { get; set; }
        public bool IsInstalled { get; private set; }
        public Version Version { get; private set; }
        public Version RelatedBundleVersion { get; private set; }
        public ProductInstallation DowngradePackage { get; private set; }
        /// <summary>
        /// Both values are read fresh from engine variables on each access. They are condition
        /// strings, not results.
        /// </summary>
        public string LaunchCondition => Engine.GetStringVariable(LaunchConditionVariable);

        /// <summary>
        /// Reads the LaunchConditionRebootRequired variable; DetectComplete treats a false
        /// evaluation of its condition as "reboot required".
        /// </summary>
        public string LaunchConditionRebootNotRequired => Engine.GetStringVariable(LaunchConditionRebootRequiredVariable);

        /// <summary>
        /// The getter returns the formatted variable, so embedded variable references are expanded.
        /// The setter stores the raw value.
        /// </summary>
        public string RootInstallFolder
        {
            get
            {
                return Engine.FormatStringVariable(RootInstallFolderVariable);
            }
            set
            {
                // The path is only probed: an exception from DirectoryInfo is logged, and the
                // value is stored either way.
                try
                {
                    new DirectoryInfo(value);
                    Path.IsPathRooted(value);
                }
                catch (Exception e)
                {
                    Engine.Log(e.Message);
                }
                Engine.StringVariables[RootInstallFolderVariable] = value;
            }
        }
        public bool LicenseAccepted
        {
            get { return m_licenseAccepted; }
            set { SetProperty(value, nameof(LicenseAccepted), ref m_licenseAccepted); }
        }

        public bool HotfixCheckRunning
        {
            get { return m_hotfixCheckRunning; }
            set { SetProperty(value, nameof(HotfixCheckRunning), ref m_hotfixCheckRunning);}
        }

        public bool WindowsUpdatesPendingCheckRunning
        {
            get { return m_windowsUpdatesPendingCheckRunning; }
            set { SetProperty(value, nameof(WindowsUpdatesPendingCheckRunning), ref m_windowsUpdatesPendingCheckRunning);}
        }

        public bool IsNotMajorUpgrade
        {
            get { return m_isNotMajorUpgrade; }
            set { SetProperty(value, nameof(IsNotMajorUpgrade), ref m_isNotMajorUpgrade); }
        }

        /// <summary>
        /// Records a failing status from either activation service package so that ApplyComplete
        /// can report it when nothing of higher priority applies.
        /// </summary>
        private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            //Hresult.Succeeded(e.Status) is true even for some errors e.g. 1638.
            if (Hresult.Failed(e.Status))
            {
                if (e.PackageId == "ClmActivationService_x86_msi" ||
                    e.PackageId == "ClmActivationService_x64_msi")
                {
                    // The short cast keeps the low 16 bits of the HRESULT. For example, 0x80070643
                    // becomes 0x0643, which is 1603, and that number is used as the ErrorCode.
                    m_ActivationServiceError = (ErrorCode)(short)e.Status;
                    Engine.Log(string.Format("PackageId '{0}' failed, status returned {1}", e.PackageId, m_ActivationServiceError));
                }
            }
        }

        /// <summary>
        /// Runs on every property change of this object. It only acts when InstallationState
        /// becomes Finished in a mode with neither a full nor a passive UI, where there is no page
        /// to keep open.
        /// </summary>
        private void ClmBundle_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == nameof(InstallationState)) &&
                (InstallationState == InstallationState.Finished))
            {
                if (Command.Display != Display.Full)
                {
                    if (Command.Display != Display.Passive)
                    {
                        Engine.Log("Automatic shutdown of non-interactive / non-passive install");
                        Application.Current.Shutdown();
                    }
                }
            }
        }

        /// <summary>
        /// The first engine callback of detection. It runs up to four checks in order and, on the
        /// first failure, sets DetectResult and cancels detection. The firewall service check only
        /// logs and never cancels.
        /// </summary>
        void bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            Engine.LogMethod();

            // The minimum-version check applies only to installs.
            if (RequestedAction == LaunchAction.Install)
            {
                // Pairs each upgrade code with its index so that the matching minimum version can
                // be read from productVersions.
                foreach(var item in productUpgradeCodes.Select((upgradeCode,index) => new { upgradeCode, index }))
                {
                    var upgradeCode = item.upgradeCode;
                    var product = FindProductByUpgradeCode(upgradeCode);
                    // found a product matching the relevant upgrade code
                    var minimumVersion = productVersions[item.index];
                    if (product != null)
                    {
                        Engine.Log("Product with Upgrade Code {0} and version {1} found. Minimum required is {2}.", upgradeCode, product.ProductVersion, minimumVersion.ToString());
                        // Only the first related product found is compared. For example, an
                        // installed 11.10 is below 11.11, so detection is cancelled with
                        // BundleUninstallRequired and ends as UnsupportedUpgrade. A missing
                        // product passes.
                        if (product.ProductVersion < minimumVersion)
                        {
                            Engine.Log("Upgrade not allowed, product has version smaller than minimum required.", minimumVersion.ToString());
                            DetectResult = DetectResult.BundleUninstallRequired;
                            e.Result = BootstrapperResult.Cancel;
                            return;
                        }
                    }
                }
            }
            

            // An exception from the hotfix check cancels detection without setting DetectResult.
            // If DetectComplete then sees a failed status, it falls to the default case,
            // ErrorCode.Failed.
            try
            {
                string os = Engine.FormatStringVariable("VersionNT");

                // Set for the duration of the check, and cleared in finally on success, failure or
                // exception, so bound UI can show progress.
                HotfixCheckRunning = true;
                if (!WindowsHotfixInstalled(os))
                {
                    DetectResult = DetectResult.WindowsHotfixRequired;
                    e.Result = BootstrapperResult.Cancel;
                    return;
                }
            }
            catch (Exception ex)
            {
                Engine.Log(ex.ToString());
                e.Result = BootstrapperResult.Cancel;
                return;
            }
            finally
            {
                HotfixCheckRunning = false;
            }

            try
            {
                // Like the hotfix check: the flag is set while the check runs and cleared after.
                WindowsUpdatesPendingCheckRunning = true;
                if (CheckPendingUpdates())
                {
                    DetectResult = DetectResult.WindowsUpdatesPending;
                    e.Result = BootstrapperResult.Cancel;
                    return;
                }
            }
            finally
            {
                WindowsUpdatesPendingCheckRunning = false;
            }

            // A stopped firewall service does not block setup; it only adds a log entry. A service
            // that does not exist counts as running.
            if(!CheckServiceRunningState(WindowsFirewallService))
            {
                Engine.Log("Windows Firewall Service: {0} is not running. Windows Firewall Exceptions could not be installed on this PC.", WindowsFirewallService);
            }
        }

        /// <summary>
        /// Returns true when setup may continue. For actions other than Install, Uninstall, Repair
        /// and Modify it returns true without scanning. Without a full UI, any blocking process
        /// fails at once. With a full UI, the user is asked to close the processes: OK rescans, and
        /// Cancel returns false.
        /// </summary>
        private bool RequestStopOfRunningApplications()
        {
            if ((RequestedAction != LaunchAction.Install) &&
                (RequestedAction != LaunchAction.Uninstall) &&
                (RequestedAction != LaunchAction.Repair) &&
                (RequestedAction != LaunchAction.Modify))
            {
                return true;
            }
            List<string> appNames;
            // Each pass rebuilds the list, so processes the user closed drop out before the next
            // prompt.
            do
            {
                appNames = FindRunningApplications();
                if (!appNames.Any())
                {
                    return true;
                }

                // One entry per line; for example, two processes give "- a (pid: 1)\n- b (pid:
                // 2)\n", which is stored for the XML log and inserted into the prompt.
                RunningApps = string.Empty;
                foreach (var item in appNames)
                {
                    RunningApps += $"{item}\n";
                }

                Engine.Log("Close applications before continue: {0}", RunningApps);
                Bootstrapper.XmlLog.RunningApps = RunningApps;

                // Non-interactive modes cannot prompt, so the first scan that finds processes
                // decides the result.
                if (Command.Display != Display.Full)
                {
                    return false;
                }
            }
            // The loop ends only when the scan comes back empty (returns true) or the user presses
            // Cancel (falls through to false).
            while (ShowMessageBox(string.Format(Strings.CloseApplications, $"\n{RunningApps}\n"),
                Strings.MessageBox_CloseApplications,
                MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.Cancel);
            return false;
        }

        /// <summary>
        /// Asks the OS whether its product type equals workstation (1). Any other product type,
        /// such as server or domain controller, makes VerifyVersionInfo return false, and the
        /// negation turns that into true.
        /// </summary>
        internal static bool IsWindowsServer()
        {
            // dwOSVersionInfoSize must match the marshalled size of the struct, which is why it is
            // computed with Marshal.SizeOf instead of being hard-coded.
            NativeMethods.OSVERSIONINFOEX osVersionInfo = new NativeMethods.OSVERSIONINFOEX
            {
                dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX)),
                wProductType = 1 // VER_NT_WORKSTATION
            };

            var conditionMask = NativeMethods.VerSetConditionMask(0,
                                            0x80, // VER_PRODUCT_TYPE
                                            1);   // VER_EQUAL

            return !NativeMethods.VerifyVersionInfo(ref osVersionInfo,
                0x80, conditionMask);
        }

        private bool WindowsHotfixInstalled(string OS)
        {
            bool result = true;

            if ((RequestedAction != LaunchAction.Install) &&
                (RequestedAction != LaunchAction.Repair) &&
                (RequestedAction != LaunchAction.Modify))
            {
                return true;
            }

            if (IsWindowsServer())
            {
                if (string.Compare(OS, VersionNT_630, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    HotfixIds = new List<string>()
                    {
                        {"KB2919442"}, {"KB2919355"}
                    };
                    // The update history is tried first. SearchInHistory removes every KB it
                    // confirms from the same HotfixIds list object, so the systeminfo fallback
                    // checks only the IDs that are still unconfirmed.
                    if (!SearchInHistory(HotfixIds))
                    {
                        // A local copy is needed because a property cannot be passed by ref.
                        // AreHotFixInstalled replaces the list with the IDs still missing, and
                        // both the property and the XML log receive that narrowed list.
                        var hotfixIds = HotfixIds;
                        result = AreHotFixInstalled(ref hotfixIds);
                        HotfixIds = hotfixIds;
                        Bootstrapper.XmlLog.HotfixIds = HotfixIds;
                        if (!result)
                        {
                            hotfixIds.ForEach(id => { Engine.Log("Required hotfix {0} is not installed", id); });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true, which blocks setup, when updates are available but not installed. It
        /// checks only for Install, Repair and Modify.
        /// </summary>
        private bool CheckPendingUpdates()
        {
            if ((RequestedAction != LaunchAction.Install) &&
                (RequestedAction != LaunchAction.Repair) &&
                (RequestedAction != LaunchAction.Modify))
            {
                return false;
            }

            if (SearchPendingUpdates())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Public helper that answers true when the action needs no check, when the service is
        /// running, or when no service with that exact name exists. Only an existing, non-running
        /// service yields false.
        /// </summary>
        public bool CheckServiceRunningState(string serviceName)
        {
            if ((RequestedAction != LaunchAction.Install) &&
                (RequestedAction != LaunchAction.Uninstall) &&
                (RequestedAction != LaunchAction.Repair) &&
                (RequestedAction != LaunchAction.Modify))
            {
                return true;
            }

            // Enumerates all services and matches the service name exactly, which is a
            // case-sensitive comparison, rather than the display name.
            var service = ServiceController.GetServices().Where(s => s.ServiceName == serviceName).FirstOrDefault();
            if (service != null)
            {
                if (!service.Status.Equals(ServiceControllerStatus.Running))
                {
                    Engine.Log("Service: {0} is not running", serviceName);
                    return false;
                }
            }
            return true;
            
        }

        /// <summary>
        /// Any related bundle, whatever its operation, marks this run as not a plain fresh install
        /// by clearing IsNotMajorUpgrade and recording the bundle's version.
        /// </summary>
        void bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            Engine.LogMethod();

            RelatedBundleVersion = e.Version;
            IsNotMajorUpgrade = false;

            // A downgrade blocks only a bundle that is not yet installed; an installed bundle can
            // still be repaired or removed.
            if (!IsInstalled && (e.Operation == RelatedOperation.Downgrade))
            {
                DetectResult = DetectResult.BundleDowngradeRequired;
                e.Result = BootstrapperResult.Cancel;
            }
        }

        /// <summary>
        /// Same rule as for related bundles, but for MSI packages. The downgrading product is kept
        /// in DowngradePackage so it can be inspected later.
        /// </summary>
        void bootstrapper_DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            Engine.LogMethod();

            if (!IsInstalled && (e.Operation == RelatedOperation.Downgrade))
            {
                DowngradePackage = new ProductInstallation(e.ProductCode);
                DetectResult = DetectResult.PackageDowngradeRequired;
                e.Result = BootstrapperResult.Cancel;
            }
        }

        void bootstrapper_DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            Engine.LogMethod();

            if (!m_firstPackageDetected)
            {
                m_firstPackageDetected = true;
            }
        }

        void bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            Engine.LogMethod();
        }

        /// <summary>
        /// Final detect step. If the earlier callbacks found nothing, it runs further checks in
        /// order, stopping at the first failure: reboot condition, launch condition, blocking
        /// processes, then property setup and the shortcut check. It then either finishes with a
        /// mapped ErrorCode or moves to Initialized.
        /// </summary>
        void bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            Engine.LogMethod();

            // Uninstall and an install resumed from the programs list are treated like a major
            // upgrade for the UI.
            if (UninstallRequested || (InstallRequested && (Command.Resume == ResumeType.Arp)))
            {
                IsNotMajorUpgrade = false;
            }

            if (DetectResult == DetectResult.None)
            {
                // The variable holds a condition expression; evaluating it to false means a reboot
                // is pending, and that takes precedence over the launch condition.
                if (!Engine.EvaluateCondition(LaunchConditionRebootNotRequired))
                {
                    Engine.Log("Reboot required.");
                    DetectResult = DetectResult.RebootConditionFailed;
                }
                else if (!Engine.EvaluateCondition(LaunchCondition))
                {
                    DetectResult = DetectResult.LaunchConditionFailed;
                }
                else if (! RequestStopOfRunningApplications())
                {
                    DetectResult = DetectResult.RunningApplications;
                }
                else
                {
                    // Must be done after all Launch Condition Checks for the case that a property needed for the
                    // difference between "InstallerX64" and "InstallerX86" is corrupted and the launch conditions
                    // will detect the problem.
                    SetMsiProperties();
                    
                    // The shortcut conflict check runs only on 64-bit operating systems, and only
                    // after SetMsiProperties has merged registry and command line values.
                    if(Environment.Is64BitOperatingSystem && !ValidateCmdShortcutParams())
                    {
                        DetectResult = DetectResult.ShortcutsConflict;
                    }
                }
            }

            // A failed engine status without a DetectResult, for example after DetectBegin
            // cancelled on an exception, still ends here and maps to Failed.
            if (Hresult.Failed(e.Status) || (DetectResult != DetectResult.None))
            {
                switch (DetectResult)
                {
                    case DetectResult.PackageDowngradeRequired:
                    case DetectResult.BundleDowngradeRequired:
                        ErrorCode = ErrorCode.DowngradeNotPossible;
                        break;
                    case DetectResult.BundleUninstallRequired:
                        ErrorCode = ErrorCode.UnsupportedUpgrade;
                        break;
                    case DetectResult.RebootConditionFailed:
                        ErrorCode = ErrorCode.DetectRebootRequired;
                        break;
                    case DetectResult.WindowsHotfixRequired:
                        ErrorCode = ErrorCode.WindowsHotfixRequired;
                        break;
                    case DetectResult.WindowsUpdatesPending:
                        ErrorCode = ErrorCode.WindowsUpdatesPending;
                        break;
                    case DetectResult.RunningApplications:
                        ErrorCode = ErrorCode.RunningApplications;
                        break;
                    case DetectResult.ParseCommandLineFailed:
                    case DetectResult.ShortcutsConflict:
                        ErrorCode = ErrorCode.InvalidCommandLine;
                        break;
                    // LaunchConditionFailed and None (a failed status with no recorded reason)
                    // both land here.
                    default:
                        ErrorCode = ErrorCode.Failed;
                        break;
                }

                // Setting Finished raises PropertyChanged, which shuts down non-interactive and
                // non-passive runs.
                InstallationState = InstallationState.Finished;
            }
            else
            {
                InstallationState = InstallationState.Initialized;
                // With a full UI the user starts planning, except when resuming after a reboot.
                // That case, and every non-full UI, plans immediately.
                if (Command.Display != Display.Full || Command.Resume == ResumeType.Reboot)
                {
                    // The regular MBA invokes the planning via user button; the automatic MBA invokes it when the
                    // detection has been completed.
                    Engine.Log("Invoking automatic plan for non-interactive mode.");
                    Plan();
                }
            }
        }

        void bootstrapper_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            Engine.LogMethod();
        }

        /// <summary>
        /// During an install, every related bundle is planned for removal. Older versions below the
        /// minimum never get here, because DetectBegin has already cancelled them.
        /// </summary>
        void bootstrapper_PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            Engine.LogMethod();

            if (RequestedAction == LaunchAction.Install)
            {
                e.State = RequestState.Absent;
            }
        }

        /// <summary>
        /// Moves straight from planning to applying; there is no separate user step between them.
        /// </summary>
        void bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            Engine.LogMethod();

            if (Hresult.Succeeded(e.Status))
            {
                InstallationState = InstallationState.Applying;
                // The handle comes from GetMainWindowHandle and may be zero when there is no main
                // window.
                Engine.Apply(GetMainWindowHandle());
            }
            else
            {
                ErrorCode = ErrorCode.Failed;
                InstallationState = InstallationState.Finished;
            }
        }

        private void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            Engine.LogMethod();
        }

        /// <summary>
        /// Runs the outcome logic on the dispatcher because it changes bound properties. The checks
        /// apply in priority order: user cancel, reboot initiated, reboot required, activation
        /// service failure, then the engine status. For example, a failed activation package
        /// combined with a required reboot reports SuccessRebootRequired.
        /// </summary>
        void bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Engine.LogMethod();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Result = e.Status;
                if (Cancelled)
                {
                    ErrorCode = ErrorCode.UserCancelled;
                }
                else if (e.Restart == ApplyRestart.RestartInitiated)
                {
                    ErrorCode = ErrorCode.SuccessRebootInitiated;
                }
                else if (e.Restart == ApplyRestart.RestartRequired)
                {
                    ErrorCode = ErrorCode.SuccessRebootRequired;
                }
                else if (m_ActivationServiceError != ErrorCode.Success)
                {
                    // Reached only when the engine reported no cancel and no reboot, so a failed
                    // activation package can turn an otherwise successful apply into its own error
                    // code.
                    ErrorCode = m_ActivationServiceError;
                }
                else
                {
                    ErrorCode = Hresult.Succeeded(e.Status) ? ErrorCode.Success : ErrorCode.Failed;
                }

                InstallationState = InstallationState.Finished;
            }));
        }

        /// <summary>
        /// Lists local processes that block setup, as display strings, and rebuilds the XML log's
        /// blocking-process list. Processes on remote systems, CLM server-type processes, and
        /// processes named clmrdsvr.exe or lmgrd.exe are skipped. A remaining process blocks only
        /// if it is a Windows service whose ServiceDependOn names one of the two listed services,
        /// or if it shares a port with a local CLM server process named lmgrd.exe or LGS.exe.
        /// </summary>
        private List<string> FindRunningApplications()
        {
            Engine.LogMethod();

            // RuntimeFlexDetector.AnalyzeLocalSystem fills this by ref; a non-empty value is
            // logged at the end, while the processes found are still returned.
            var lastError = "";
            var apps = new List<string>();
            // The XML log's list is rebuilt on each scan so that it names only the processes of
            // the last one.
            Bootstrapper.XmlLog.BlockingProcesses.Clear();

            // list local processes which are using flexera subysyem.
            var processes = RuntimeFlexDetector.AnalyzeLocalSystem(@"C:\Program Files (x86)\Common Files\Alrinor Valleren\License-Server",
                ref lastError);

            // Find the one which are CLM servers and let it be
            var localservers = processes.FindAll(x => (x.IsCLM && x.ServerType && ((x.ProcessName == "lmgrd.exe" || x.ProcessName == "LGS.exe"))));

            // collect list and nornalize the processes, including service and related
            // ones which we cannot kill.
            foreach(FlexeraProcessInfo process in processes)
            {
                // Skip remotesytem
                if (process.IsRemoteProcess)
                    continue;
                // Skip Local running CLM server with license server
                if (process.IsCLM && process.ServerType)
                    continue;
                // Skip any CLM 5 Server
                if (process.ProcessName == "clmrdsvr.exe" || process.ProcessName == "lmgrd.exe")
                    continue;
                // not CLM, but flexera processes, so this might be left contaiminated by other software or by us
                if (process.IsWindowsService || localservers.FindAll(x => (process.Port == x.Port)).Count != 0)
                {

                    // Skip any service that cannot be fixed by simply killing the dependent clm process
                    if (process.IsWindowsService &&
                        process.ServiceDependOn != "FLEXnet License Server" &&
                        process.ServiceDependOn != "lgs-clmrdsvr")
                            continue;
                    // Append apperance to the returned information
                    if (process.ProcessName.Length == 0 || process.ProcessName == "<unknown>")
                    {
                        // An empty or "<unknown>" name is shown by process ID only.
                        apps.Add("- unknown 64bit application (pid: " + process.ProcessId.ToString() + ")");
                    }
                    else
                    {
                        // Services are shown without a process ID; other processes show their pid.
                        apps.Add("- " + process.ProcessName + (process.IsWindowsService? " (windows service)": (" (pid: " + process.ProcessId.ToString() + ")")));
                    }
                    Bootstrapper.XmlLog.BlockingProcesses.Add(process);
                }
            }

            Engine.Log("Applications using Flexera subsystem: " + apps.Count().ToString());
            if(lastError.Length > 0)
            {
                Engine.Log("An error occurred fetching the list of flexera applications: " + lastError);
            }
            return apps;
        }
        
        /// <summary>
        /// Only arguments of the form KEY=value are considered, and keys are matched exactly and
        /// case-sensitively. Unknown keys and arguments without '=' are ignored.
        /// </summary>
        private void ParseCommandLine()
        {
            var args = Command.GetCommandLineArgs();

            foreach (var arg in args)
            {
                // Splitting at most into two parts keeps any further '=' in the value; for
                // example, "ROOTPATH=C:\a=b" gives the key ROOTPATH and the value "C:\a=b".
                var splitArg = arg.Split(new[] { '=' }, 2);
                if (splitArg.Length == 2)
                {
                    switch (splitArg[0])
                    {
                        case "ROOTPATH":
                            // This goes through the property setter, so the path is probed and any
                            // exception logged before the value is stored.
                            RootInstallFolder = splitArg[1];
                            break;
                        case "CLMSHORTCUT":
                            Engine.StringVariables["ClmShortcut"] = splitArg[1];
                            break;
                        case "CLMADMINSHORTCUT":
                            Engine.StringVariables["ClmAdminShortcut"] = splitArg[1];
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when both shortcut variables hold the same string, so two shortcuts set to
        /// the same value are reported as a conflict.
        /// </summary>
        private bool ValidateCmdShortcutParams()
        {
            string ClmShortcut = Engine.GetStringVariable("ClmShortcut");
            string ClmAdminShortcut = Engine.GetStringVariable("ClmAdminShortcut");
            return ClmShortcut != ClmAdminShortcut;
        }

        /// <summary>
        /// Seeds engine variables from registry-derived variables; values that are null or empty
        /// are left untouched. The command line is parsed last, so CLMSHORTCUT, CLMADMINSHORTCUT
        /// and ROOTPATH override whatever the registry supplied. For example, a registry folder of
        /// D:\X combined with ROOTPATH=E:\Y ends as E:\Y.
        /// </summary>
        private void SetMsiProperties()
        {
            string installFolder = Engine.GetStringVariable("RootInstallFolderFromRegistry");
            if (!string.IsNullOrEmpty(installFolder))
            {
                RootInstallFolder = installFolder;
            }

            string clmProgramShortcut = Engine.GetStringVariable("ShortcutInstalledClmFromRegistry");
            if (!string.IsNullOrEmpty(clmProgramShortcut))
            {
                Engine.StringVariables["ClmShortcut"] = clmProgramShortcut;
            }

            string clmProgramShortcutAdmin = Engine.GetStringVariable("ShortcutInstalledClmAdminFromRegistry");
            if (!string.IsNullOrEmpty(clmProgramShortcutAdmin))
            {
                Engine.StringVariables["ClmAdminShortcut"] = clmProgramShortcutAdmin;
            }

            ParseCommandLine();
        }

        /// <summary>
        /// Can be called from any thread. Dispatcher.Invoke blocks until the box closes, so the
        /// closure has written the result before it is returned.
        /// </summary>
        private MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            MessageBoxResult result = MessageBoxResult.None;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Show the message box on the main (!) window to get the user attention.
                result = MessageBox.Show(Application.Current.MainWindow, text, caption, button, image);
            }));

            return result;
        }

        /// <summary>
        /// Engine errors arrive on an engine thread. The handler re-invokes itself synchronously on
        /// the dispatcher, so the message box is shown and args.Result is set before the engine
        /// reads it.
        /// </summary>
        private void bootstrapper_Error(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(new Action<object, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs>(bootstrapper_Error), sender, e);
                return;
            }

            Engine.LogMethod();

            HandleError(e);
        }

        /// <summary>
        /// Only MSI warning messages are handled: they are always logged, and shown to the user
        /// only in a full UI. Other message types pass through untouched.
        /// </summary>
        private void bootstrapper_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            if(e.MessageType == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.InstallMessage.Warning)
            {
                Engine.Log("Warning message from package: {0}", e.PackageId);
                if (Command.Display == Display.Full)
                {
                    ShowMessageBox(e.Message, Alrinor.Setup.Clm.Mba.UI.Resources.Strings.WizardCaption,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Returns the first related product for the upgrade code, or null if there is none; any
        /// further related products are not examined.
        /// </summary>
        private ProductInstallation FindProductByUpgradeCode(string upgradeCode)
        {
            Engine.LogMethod();
            foreach (var product in ProductInstallation.GetRelatedProducts(upgradeCode))
            {
                Engine.Log("FindProductByUpgradeCode: {0}", upgradeCode);
                return product;
            }
            return null;
        }

        /// <summary>
        /// Resets all per-run state before Engine.Detect, so that DetectResult's write-once rule
        /// and the ErrorCode mapping start fresh. RequestedAction is re-read from the command line,
        /// which discards any change made before this point.
        /// </summary>
        private void BeginDetect()
        {
            InstallationState = InstallationState.Initializing;
            RelatedBundleVersion = null;
            RequestedAction = Bootstrapper.Command.Action;
            Cancelled = false;
            ErrorCode = ErrorCode.Success;
            Result = 0;
            DetectResult = DetectResult.None;
            m_firstPackageDetected = false;

            Engine.Detect();
        }

        /// <summary>
        /// A user cancel wins: every engine error after it is answered with Cancel without being
        /// recorded. Otherwise the engine's error code becomes the ErrorCode, and with it the exit
        /// code.
        /// </summary>
        private void HandleError(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs args)
        {
            if (Cancelled)
            {
                args.Result = BootstrapperResult.Cancel;

                return;
            }

            ErrorCode = (ErrorCode)args.ErrorCode;

            // A cancel error during apply ends the run at once, and no message box is shown.
            if ((InstallationState == InstallationState.Applying) &&
                // ERROR_CANCELLED
                ((int)ErrorCode.UserCancelled == args.ErrorCode))
            {
                InstallationState = InstallationState.Finished;
                return;
            }

            // Only a full UI asks the user. In other modes args.Result is left as the engine set
            // it.
            if (Command.Display == Display.Full)
            {
                var buttons = MessageBoxButton.OK;
                // The low four bits of UIHint select the button set. For example, a hint of 0x31
                // gives 1, which means OKCancel. A value without a case here, such as 2, keeps the
                // OK button.
                switch (args.UIHint & 0xF)
                {
                    case 0: buttons = MessageBoxButton.OK; break;           // MB_OK

                    case 1: buttons = MessageBoxButton.OKCancel; break;     // MB_OKCANCEL

                    case 3: buttons = MessageBoxButton.YesNoCancel; break;  // MB_YESNOCANCEL

                    case 4: buttons = MessageBoxButton.YesNo; break;        // MB_YESNO
                }

                var result = MessageBox.Show(Application.Current.MainWindow, args.ErrorMessage,
                    Strings.Productname, buttons, MessageBoxImage.Error);

                // The user's choice is passed back only when the hint mapped to a known button
                // set. With the hint 2 above, the buttons stay OK (0), 2 != 0, and args.Result is
                // not changed. The cast relies on the message-box result values matching the
                // engine's result values.
                if ((args.UIHint & 0xF) == (int)buttons)
                {
                    args.Result = (BootstrapperResult)result;
                }
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero when there is no application or no main window. Off the UI thread it
        /// calls itself through the dispatcher, because window handles must be read on that thread.
        /// </summary>
        private IntPtr GetMainWindowHandle()
        {
            // This method is called also during application shutdown, so return null
            if(Application.Current == null)
            {
                return IntPtr.Zero;
            }

            if (!Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke<IntPtr>(GetMainWindowHandle);
            }
            if (Application.Current.MainWindow != null)
            {
                return new WindowInteropHelper(Application.Current.MainWindow).Handle;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns true only when every requested ID is confirmed by successful history entries, or
        /// when the list starts empty. Confirmed IDs are removed from the caller's list. A missing
        /// update COM class, an empty history, a null result or an exception all give false.
        /// </summary>
        private bool SearchInHistory(IList<string> hotfixIds)
        {
            if (hotfixIds.Count == 0)
            {
                return true;
            }

            Type objWuSearcherType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (null == objWuSearcherType)
            {
                return false;
            }

            try
            {
                dynamic pUpdateSession = Activator.CreateInstance(objWuSearcherType);
                dynamic pUpdateSearcher = pUpdateSession.CreateUpdateSearcher();
                var count = (int)pUpdateSearcher.GetTotalHistoryCount();
                if (count == 0)
                {
                    return false;
                }

                dynamic history = pUpdateSearcher.QueryHistory(0, count);

                if (history == null)
                {
                    return false;
                }

                List<string> ids = new List<string>();

                // For each history entry, the first "KB<digits>" text found in the title, or else
                // in the description, is used as that entry's ID; entries with no such text are
                // skipped.
                foreach (var entry in history)
                {
                    string kbArticleId = null;

                    string title = entry.Title;
                    if (title != null)
                    {
                        var match = Regex.Match(title, "KB(\\d+)", RegexOptions.IgnoreCase);
                        if ((match != null) && match.Success)
                        {
                            kbArticleId = match.ToString();
                        }
                    }

                    if (kbArticleId == null)
                    {
                        string description = entry.Description;
                        if (description != null)
                        {
                            var match = Regex.Match(description, "KB(\\d+)", RegexOptions.IgnoreCase);
                            if ((match != null) && match.Success)
                            {
                                kbArticleId = match.ToString();
                            }
                        }
                    }

                    // Only the first entry with ResultCode 2 or 3 is recorded for each KB; entries
                    // with other result codes are skipped without being recorded, so a later entry
                    // for the same KB can still count.
                    if ((kbArticleId != null) && !ids.Contains(kbArticleId))
                    {
                        if ((entry.ResultCode != 2) && (entry.ResultCode != 3))
                        {
                            continue;
                        }

                        ids.Add(kbArticleId);
                        // The recorded entry must also have Operation 1 to confirm the KB. If the
                        // recorded entry has another Operation, the KB stays unconfirmed, because
                        // later entries for it are ignored.
                        if ((entry.Operation == 1) && hotfixIds.Remove(kbArticleId) && (hotfixIds.Count == 0))
                        {
                            Engine.Log("List is now empty (all hotfixes installed)");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Engine.Log(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Fallback check: runs systeminfo and treats an ID as installed when its text appears
        /// anywhere in the output. On return, hotfixIds holds only the IDs still missing, and the
        /// result is true when none are missing. A null or empty list returns true without running
        /// the tool.
        /// </summary>
        private bool AreHotFixInstalled(ref List<string> hotfixIds)
        {
            if (hotfixIds == null || hotfixIds.Count == 0)
            {
                return true;
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo("systeminfo");
            Process proc;
            List<string> hotfixNotFound = new List<string>();
            string output =   null;
            bool result = false;

            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            using (proc = Process.Start(processStartInfo))
            {
                // All output lines are joined without separators, so the IDs are matched as
                // substrings of one long string.
                while (!proc.StandardOutput.EndOfStream)
                {
                    output += proc.StandardOutput.ReadLine();
                }
                proc.WaitForExit();
            }

            foreach (var hotfix in hotfixIds)
            {
                if (output.IndexOf(hotfix) == -1)
                {
                    hotfixNotFound.Add(hotfix);
                }
            }

            // If KB2919355 was found, a missing KB2919442 is no longer counted. For example, an
            // output that contains only KB2919355 leaves an empty list and gives true; if neither
            // ID appears, both stay missing and the result is false.
            if (hotfixNotFound.Find(x => x == "KB2919355") == null)
            {
                hotfixNotFound.Remove("KB2919442");
            }

            if (hotfixNotFound.Count == 0)
            {
                result = true;
            }

            hotfixIds = hotfixNotFound;
            return result;
        }

        /// <summary>
        /// Uses the update COM session to look for software updates that are not installed, not
        /// hidden and not browse-only. Any match returns true, after logging each update's
        /// categories and KB numbers.
        /// </summary>
        private bool SearchPendingUpdates()
        {
            Type objWuSearcherType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (null == objWuSearcherType)
            {
                return false;
            }

            try
            {
                dynamic pUpdateSession = Activator.CreateInstance(objWuSearcherType);
                dynamic pUpdateSearcher = pUpdateSession.CreateUpdateSearcher();
                dynamic query = pUpdateSearcher.Search("IsInstalled=0 AND Type='Software' AND IsHidden=0 AND BrowseOnly=0");

                if (query == null)
                {
                    return false;
                }

                dynamic updates = query.Updates;

                if (updates == null)
                {
                    return false;
                }

                if (updates.Count > 0)
                {
                    foreach (var update in updates)
                    {
                        if (update?.Categories != null)
                        {
                            foreach (var category in update.Categories)
                            {
                                string categoryName = category.Name;
                                Engine.Log("CATEGORIE: {0}", categoryName);
                            }
                        }

                        if (update?.KBArticleIDs != null)
                        {
                            foreach (var kbArticleId in update.KBArticleIDs)
                            {
                                string kbArticle = "KB" + kbArticleId.ToString();
                                Engine.Log("Available Update: {0}", kbArticle);
                            }
                        }
                    }

                    return true;
                }
            }
            catch(Exception ex)
            {
                // Exceptions go to the console instead of the engine log, and the result is false,
                // so a failed search never blocks setup.
                Console.WriteLine(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// P/Invoke declarations used by the bundle's OS checks.
        /// </summary>
        public static class NativeMethods
        {
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            private static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg,
                UIntPtr wParam, string lParam);
            const int HWND_BROADCAST = 0xffff;
            const uint WM_SETTINGCHANGE = 0x001A;

            [DllImport("kernel32.dll")]
            public static extern ulong VerSetConditionMask(
            ulong dwlConditionMask, uint dwTypeBitMask, byte dwConditionMask);

            [DllImport("kernel32.dll")]
            public static extern bool VerifyVersionInfo(
                [In] ref OSVERSIONINFOEX lpVersionInfo,
                uint dwTypeMask, ulong dwlConditionMask);

            /// <summary>
            /// Broadcasts WM_SETTINGCHANGE with "Environment" so that top-level windows reload
            /// environment variables. SendNotifyMessage does not wait for windows owned by other
            /// threads to process the message.
            /// </summary>
            internal static void UpdateEnvironmentVariables()
            {
                SendNotifyMessage((IntPtr)HWND_BROADCAST,
                        WM_SETTINGCHANGE,
                        (UIntPtr)0, "Environment");
            }

            /// <summary>
            /// Layout of the native OSVERSIONINFOEX used by VerifyVersionInfo. The field order and
            /// sizes must stay as they are, because the marshalled size is passed as
            /// dwOSVersionInfoSize.
            /// </summary>
            public struct OSVERSIONINFOEX
            {
                public uint dwOSVersionInfoSize;
                public uint dwMajorVersion;
                public uint dwMinorVersion;
                public uint dwBuildNumber;
                public uint dwPlatformId;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                public string szCSDVersion;
                public ushort wServicePackMajor;
                public ushort wServicePackMinor;
                public ushort wSuiteMask;
                /// <summary>
                /// Compared under type mask 0x80 in IsWindowsServer, where 1 stands for a
                /// workstation.
                /// </summary>
                public byte wProductType;
                public byte wReserved;
            }
        }
    }
}
