/*
 * Hosts the WiX managed bootstrapper application and drives one setup run. Run creates the XML
 * log, checks the xmllog argument, takes a named mutex in full-UI mode and accepts only some
 * launch actions. It then starts a WPF Application whose Startup event starts the bundle; its
 * message loop blocks until shutdown. The bundle's exit code goes through QuitEngine into
 * ExitCode, and OnShutdown copies that and RequestedAction into the XML log before writing it. The
 * engine event overrides log their arguments and defer to the base class. LaunchUrl is a static
 * helper that opens a URI through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Xml;

using Alrinor.Setup.Clm.Mba.Extensions;
using Alrinor.Setup.Clm.Mba.Models;
using Alrinor.Setup.Clm.Mba.UI;
using Alrinor.Setup.Clm.Mba.UI.Resources;
using Alrinor.Setup.Clm.Mba.ViewModel;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

[assembly: BootstrapperApplication(typeof(Alrinor.Setup.Clm.Mba.ClmBa))]

namespace Alrinor.Setup.Clm.Mba
{
    // ReSharper disable once IdentifierTypo
    internal class ClmBa : BootstrapperApplication
    {
        /// <summary>
        /// Created in Run only after the argument checks pass; ApplicationStartup starts it, and
        /// its ExitCode is read once Application.Run returns.
        /// </summary>
        private ClmBundle m_bundle;

        /// <summary>
        /// Set only when the UI is Full; OnShutdown closes it and clears it so it is not closed
        /// twice.
        /// </summary>
        private Mutex m_GlobalMutex;
        /// <summary>
        /// Assigned at the start of Run; OnShutdown dereferences it without a null check, so Run
        /// must have set it first.
        /// </summary>
        public XmlLog XmlLog { get; set; } 

        /// <summary>
        /// Gets or sets return value from Core.Quit.
        /// </summary>
        public int ExitCode { get; set; }
      
        /// <summary>
        /// Gets or sets the requested install action.
        /// </summary>
        public LaunchAction RequestedAction { get; set; }

        /// <summary>
        /// Quits the engine with the specified code.
        /// </summary>
        /// <param name="exitCode">The exit code.</param>
        public void QuitEngine(int exitCode)
        {
            // Stored before quitting because OnShutdown copies this value into the XML log.
            ExitCode = exitCode;

            Engine.Quit(exitCode);
        }

        /// <summary>
        /// Opens the URI with the shell's open verb while the main window, if any, shows a wait
        /// cursor; exceptions from Process.Start reach the caller after the cursor is restored.
        /// </summary>
        public static void LaunchUrl(string uri)
        {
            Cursor oldCursor = null;

            // With no main window (for example when no UI was created) the cursor is neither
            // changed nor restored.
            if (Application.Current.MainWindow != null)
            {
                oldCursor = Application.Current.MainWindow.Cursor;
                Application.Current.MainWindow.Cursor = Cursors.Wait;
            }

            try
            {
                var startInfo = new ProcessStartInfo
                                {
                                    FileName = uri,
                                    UseShellExecute = true, // explicit shell execution required for vista/win7 to execute the url rather than rundll32
                                    Verb = "open"
                                };
                // Disposing the Process object only releases its handle; the launched process
                // keeps running.
                using (var process = new Process
                              {
                                  StartInfo = startInfo
                              })
                {
                    process.Start();
                }
            }
            finally // be sure to reset the cursor whether the URL is successfully opened or not.
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Cursor = oldCursor;
                }
            }
        }

        /// <summary>
        /// Like the overrides that follow, this logs the event arguments through Engine.LogMethod
        /// and then calls the base method so handlers attached to the matching event still run.
        /// </summary>
        protected override void OnApplyBegin(ApplyBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnApplyBegin(args);
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnApplyComplete(args);
        }

        protected override void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheAcquireBegin(args);
        }

        protected override void OnCacheAcquireComplete(CacheAcquireCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheAcquireComplete(args);
        }


        protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheAcquireProgress(args);
        }

        protected override void OnCacheBegin(CacheBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheBegin(args);
        }

        protected override void OnCacheComplete(CacheCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheComplete(args);
        }

        protected override void OnCachePackageBegin(CachePackageBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCachePackageBegin(args);
        }

        protected override void OnCachePackageComplete(CachePackageCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCachePackageComplete(args);
        }

        protected override void OnCacheVerifyBegin(CacheVerifyBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheVerifyBegin(args);
        }

        protected override void OnCacheVerifyComplete(CacheVerifyCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnCacheVerifyComplete(args);
        }

        protected override void OnDetectBegin(DetectBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectBegin(args);
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectComplete(args);
        }


        protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectMsiFeature(args);
        }

        protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectPackageBegin(args);
        }

        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectPackageComplete(args);
        }

        protected override void OnDetectPriorBundle(DetectPriorBundleEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectPriorBundle(args);
        }

        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectRelatedBundle(args);
        }

        protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectRelatedMsiPackage(args);
        }

        protected override void OnDetectTargetMsiPackage(DetectTargetMsiPackageEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnDetectTargetMsiPackage(args);
        }

        protected override void OnElevate(ElevateEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnElevate(args);
        }

        protected override void OnError(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnError(args);
        }

        protected override void OnExecuteBegin(ExecuteBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecuteBegin(args);
        }

        protected override void OnExecuteComplete(ExecuteCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecuteComplete(args);
        }

        protected override void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecuteFilesInUse(args);
        }

        protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecuteMsiMessage(args);
        }

        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecutePackageBegin(args);
        }

        protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecutePackageComplete(args);
        }

        protected override void OnExecutePatchTarget(ExecutePatchTargetEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecutePatchTarget(args);
        }

        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnExecuteProgress(args);
        }

        protected override void OnPlanBegin(PlanBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanBegin(args);
        }


        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanComplete(args);
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanMsiFeature(args);
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanPackageBegin(args);
        }

        protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanPackageComplete(args);
        }

        protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanRelatedBundle(args);
        }

        protected override void OnPlanTargetMsiPackage(PlanTargetMsiPackageEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnPlanTargetMsiPackage(args);
        }

        protected override void OnProgress(ProgressEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnProgress(args);
        }

        protected override void OnRegisterBegin(RegisterBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnRegisterBegin(args);
        }

        protected override void OnRegisterComplete(RegisterCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnRegisterComplete(args);
        }

        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnResolveSource(args);
        }

        protected override void OnRestartRequired(RestartRequiredEventArgs args)
        {
            Engine.LogMethod(args);

            base.OnRestartRequired(args);
        }

        /// <summary>
        /// Shutdown order: release the mutex, write the XML log with the final exit code and
        /// action, validate it when the action is Install, then log and call the base method.
        /// </summary>
        protected override void OnShutdown(ShutdownEventArgs args)
        {
            if (m_GlobalMutex != null)
            {
                Engine.Log("m_GlobalMutex closed");
                m_GlobalMutex.Close();
                m_GlobalMutex = null;
            }

            // ExitCode holds the last value passed to QuitEngine, so the log records the code the
            // engine was told to quit with.
            XmlLog.ExitCode = ExitCode;
            XmlLog.RequestedAction = RequestedAction;
            XmlLog.WriteXmlLog();


            // Only install runs reload the written file and validate it. XmlDocument.Load throws
            // if the file is missing or malformed, ValidateDocument if it breaks the schema.
            if (this.XmlLog.RequestedAction == LaunchAction.Install)
            {

                var doc = new XmlDocument();
                // Reads back the file WriteXmlLog just produced, at the path Run chose or the
                // xmllog argument replaced.
                doc.Load(this.XmlLog.FilePath);
                this.XmlLog.ValidateDocument(doc);
            
            }


            Engine.LogMethod(args);
            base.OnShutdown(args);
        }

        protected override void OnStartup(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.StartupEventArgs args)
        {
            Engine.LogMethod(args);

            base.OnStartup(args);
        }

        protected override void OnSystemShutdown(SystemShutdownEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnSystemShutdown(args);
        }

        protected override void OnUnregisterBegin(UnregisterBeginEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnUnregisterBegin(args);
        }

        protected override void OnUnregisterComplete(UnregisterCompleteEventArgs args)
        {
            Engine.LogMethod(args);
            base.OnUnregisterComplete(args);
        }

        /// <summary>
        /// Runs the whole setup on the engine's thread and returns only after the WPF message loop
        /// ends or an early exit; QuitEngine is called on every path out of the try block.
        /// </summary>
        protected override void Run()
        {
            Engine.Log(LogLevel.Verbose, "Running the WiX BA.");

            // Default log location in the user's temp directory; ValidateXmlLogParameter may
            // replace it with the path given on the command line.
            string xmllog = Path.Combine(Path.GetTempPath(), "ClmInstallationLog.xml");

            XmlLog = new XmlLog(xmllog);
            // Starts as Failed so an early return or exception reports failure; only a completed
            // message loop replaces it with the bundle's exit code.
            int globalExitCode = (int)ErrorCode.Failed;

            // A bad xmllog argument quits before the try block, so no mutex or UI is created.
            if (!ValidateXmlLogParameter())
            {

                this.Engine.Log("Wrong xmllog parameter.");
                globalExitCode=(int)ErrorCode.InvalidCommandLine;

                QuitEngine(globalExitCode);
                return;
            }


         

            try
            {

                 // Only the full UI takes the single-instance mutex; passive and silent runs can
                 // start while another instance is running.
                 if (this.Command.Display == Display.Full)
                    {
                        bool isMutexCreated;

                        // initiallyOwned is true, so when this process creates the mutex it also
                        // owns it; when another process already created it, isMutexCreated is
                        // false and this run quits.
                        m_GlobalMutex = new System.Threading.Mutex(true, "CLM Installer Package 8AA9DB39-6D41-40E8-AAD5-D1A0E798F8BC", out isMutexCreated);
                        if (!isMutexCreated)
                        {
                            if (this.Command.Display == Display.Full)
                            {
                                MessageBox.Show(
                                    Strings.InstallerAlreadyRunning,
                                    Strings.WizardCaption,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }

                            this.Engine.Log(Strings.InstallerAlreadyRunning);
                            // Recorded so OnShutdown writes the reason into the XML log.
                            this.XmlLog.ErrorMessage = Strings.InstallerAlreadyRunning;

                            this.QuitEngine(globalExitCode);
                            return;
                        }
                        else
                        {
                            Engine.Log("m_GlobalMutex created successfully.");
                        }
                    }
                    ShowDebugMessage();

                // Returning here still runs the finally block, which quits the engine with Failed.
                if (!CheckArguments())
                {
                    return;
                }



                // The bundle needs this application object; it must exist before CreateMainWindow
                // and before the Startup handler calls Start.
                m_bundle = new ClmBundle(this);

                // create new Application
                new Application();



                // The preceding new Application() sets Application.Current; Startup fires once Run
                // starts the dispatcher, so the bundle starts only after the window setup below.
                Application.Current.Startup += ApplicationStartup;

                // Full and passive modes build the window, and closing the last window ends
                // Application.Run.
                if (this.Command.Display == Display.Full || this.Command.Display == Display.Passive)
                {

                    // initialize UI with current application
                    this.Engine.Log(LogLevel.Verbose, "Creating a UI.");
                    this.CreateMainWindow(this.m_bundle);
                    Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
                }
                else
                {
                    // With no window, Application.Run returns only after an explicit
                    // Application.Current.Shutdown call.
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                // Blocks this thread until the WPF application shuts down.
                Application.Current.Run();

                globalExitCode = m_bundle.ExitCode;

            }
            catch (Exception e)
            {
                // Any exception from setup or the message loop is logged and shown, and the exit
                // code stays Failed.
                this.Engine.Log(LogLevel.Error, e.ToString());

                MessageBox.Show(e.ToString(), Strings.WizardCaption);
            }
            finally
            {

                // Always reached, so the engine is told to quit with whatever globalExitCode holds
                // at this point.
                this.Engine.Log("ExitCode from Installer: {0}", globalExitCode);
                this.QuitEngine(globalExitCode);
            }
        }

        /// <summary>
        /// Runs on the UI thread when Application.Run begins.
        /// </summary>
        private void ApplicationStartup(object sender, System.Windows.StartupEventArgs e)
        {
            m_bundle.Start();
        }

        /// <summary>
        /// Registers an implicit template so any content whose value is of viewModelType is drawn
        /// as a new viewType control inside this window.
        /// </summary>
        private void AddViewModelDataTemplate(Window window, Type viewModelType, Type viewType)
        {
            var dt = new DataTemplate(viewModelType);
            dt.VisualTree = new FrameworkElementFactory(viewType);

            // The key comes from the template's data type, set by the constructor; adding a second
            // template for the same view model type to one window throws.
            if (dt.DataTemplateKey != null)
            {
                window.Resources.Add(dt.DataTemplateKey, dt);
            }
        }

        private void ShowDebugMessage()
        {
        }

        /// <summary>
        /// Only Install, Uninstall and Help are accepted. Any other action makes Run quit, after an
        /// error box in a full UI.
        /// </summary>
        private bool CheckArguments()
        {
            LaunchAction requestedAction = this.Command.Action;
            if (requestedAction == LaunchAction.Install || requestedAction == LaunchAction.Uninstall || requestedAction == LaunchAction.Help)
            {
                return true;
            }

            if (this.Command.Display == Display.Full)
            {
                MessageBox.Show(
                    string.Format(Strings.LaunchActionNotSupported, this.Command.Action),
                    Strings.WizardCaption,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }
    

        /// <summary>
        /// Returns false only when an xmllog value names a file in a directory that does not exist;
        /// without such an argument the default log path stays.
        /// </summary>
        private bool ValidateXmlLogParameter()
        {

            // Takes the first argument containing the text, e.g. "xmllog=C:\logs\setup.xml".
            var xmlLogParameter = this.Command.GetCommandLineArgs()
                .FirstOrDefault(s => s.Contains("xmllog="));

            if (xmlLogParameter != null)
            {
                // Splits at the first '=' only, so "xmllog=C:\logs\setup.xml" gives "xmllog" and
                // "C:\logs\setup.xml"; because the match contains '=', there are always two parts.
                var nameAndValue = xmlLogParameter.Split(new char[] {'='}, 2);
                if (nameAndValue.Count() == 2)
                {
                    var xmlsPath = nameAndValue[1].Trim();
                    string xmlsDirectory = null;
                    try
                    {
                        // "C:\logs\setup.xml" gives "C:\logs"; a bare name such as "setup.xml"
                        // gives an empty string, which Directory.Exists rejects.
                        xmlsDirectory = Path.GetDirectoryName(xmlsPath);
                    }
                    catch (ArgumentException)
                    {
                        // An empty path or one with illegal characters is a wrong xmllog option.
                    }
                    // A null or empty directory also fails this check, so a root path such as
                    // "C:\" counts as a wrong xmllog option.
                    if (Directory.Exists(xmlsDirectory))
                    {
                        this.XmlLog.FilePath = xmlsPath;
                    }
                    else
                    {
                        // Recorded so the XML log can name the rejected option.
                        this.XmlLog.WrongCommandLineProperties.Add("xmllog");
                        return false;
                    }

                }
            }
            return true;
        }



        /// <summary>
        /// Builds the root window, maps each wizard view model type to its page, and makes the
        /// window the application's main window.
        /// </summary>
        private void CreateMainWindow(ClmBundle bundle)
        {
            var window = new RootWindow();

            this.AddViewModelDataTemplate(window, typeof(WelcomeViewModel), typeof(WelcomePage));
            this.AddViewModelDataTemplate(window, typeof(LicenseViewModel), typeof(LicensePage));
            this.AddViewModelDataTemplate(window, typeof(InstallPathViewModel), typeof(InstallPathPage));
            this.AddViewModelDataTemplate(window, typeof(ProgressViewModel), typeof(ProgressPage));
            this.AddViewModelDataTemplate(window, typeof(CompleteViewModel), typeof(CompletePage));
            this.AddViewModelDataTemplate(window, typeof(UninstallViewModel), typeof(UninstallPage));
            this.AddViewModelDataTemplate(window, typeof(HelpViewModel), typeof(HelpPage));

      

            // Set before the root view model is built, so code reached from RootViewModel can find
            // the window through Application.Current.MainWindow.
            Application.Current.MainWindow = window;

           // Only the construction happens here; the instance is not stored in this class.
           new RootViewModel(bundle);
        }

    }
}
