/*
 * Collects the outcome of a setup run and writes it to an XML result file. A caller fills the
 * public properties and then calls WriteXmlLog, which copies them into the nested serialization
 * classes and writes them with XmlSerializer. ErrorMessage is derived from the exit code at that
 * moment unless it was set explicitly. ValidateDocument separately checks a loaded XmlDocument
 * against a schema embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Alrinor.Setup.Clm.Mba.Models;
using Alrinor.Setup.Clm.Mba.UI.Resources;
using DetectRunningFlexera;

namespace Alrinor.Setup.Clm.Mba
{
    public class XmlLog
    {
        #region internal classes for XML serialization

        /// <summary>
        /// Root of the serialized file: an element named ClmInstallationLog in no namespace, with
        /// ExitCode and Message child elements and an optional BlockingProcesses element.
        /// </summary>
        [Serializable, XmlRoot(Namespace = "", ElementName = "ClmInstallationLog")]
        public class ClmInstallationLogXml
        {
            [XmlElement] public string ExitCode { get; set; }
            [XmlElement] public string Message { get; set; }
            [XmlElement] public XmlLog.BlockingProcessesXml BlockingProcesses { get; set; }
            
            /// <summary>
            /// XmlSerializer calls this method through its ShouldSerialize naming pattern.
            /// Returning false drops the BlockingProcesses element, so the element appears only
            /// when at least one process is listed, even though WriteXmlLog always assigns a
            /// container.
            /// </summary>
            public bool ShouldSerializeBlockingProcesses()
            {
                return BlockingProcesses != null && BlockingProcesses.ProcessList.Any();
            }
        }

        [Serializable]
        public class BlockingProcessesXml
        {
            private List<XmlLog.ProcessXml> processes = new List<XmlLog.ProcessXml>();

            /// <summary>
            /// Each entry is written as a repeated Process element directly inside
            /// BlockingProcesses, with no further wrapper element.
            /// </summary>
            [XmlElement("Process")]
            public List<ProcessXml> ProcessList { get { return processes; } }
        }

        [Serializable]
        public class ProcessXml
        {
            [XmlAttribute] public string Type { get; set; }
            [XmlAttribute] public string Name { get; set; }
            [XmlAttribute] public uint PID { get; set; }
            [XmlAttribute] public string Path { get; set; }
        }

        #endregion

        #region private fields

        private string m_ErrorMessage;

        #endregion

        #region .ctor

        /// <summary>
        /// Starting with empty lists lets ErrorMessage and WriteXmlLog iterate them when a caller
        /// adds nothing.
        /// </summary>
        public XmlLog(string filePath)
        {
            FilePath = filePath;
            BlockingProcesses = new List<FlexeraProcessInfo>();
            WrongCommandLineProperties = new List<string>();
            HotfixIds = new List<string>();
        }

        #endregion

        #region public properties

        public string FilePath { get; set; }
        public int ExitCode { get; set; }
        public LaunchAction RequestedAction { get; set; }
        public string RunningApps { get; set; }
        public List<string> HotfixIds { get; set; }

        public IList<string> WrongCommandLineProperties { get; set; }
        public List<FlexeraProcessInfo> BlockingProcesses { get; set; }

        public string ErrorMessage
        {
            get
            {
                // An explicit message takes precedence over every exit code; assigning null brings
                // back the derived text.
                if (m_ErrorMessage != null)
                    return m_ErrorMessage;
                // ExitCode is compared against the integer values of ErrorCode, so a code outside
                // the listed cases returns the fixed English fallback text rather than a resource
                // string.
                switch (ExitCode)
                {
                    case (int)ErrorCode.WindowsUpdatesPending: //Windows Updates installing while setup wants to install or uninstall
                        return Strings.WindowsPendingUpdatesDetected;
                    case (int)ErrorCode.Success: //Setup success
                        return SuccessMessage;
                    case (int)ErrorCode.DetectRebootRequired: //Reboot condition failed, Bundle upgrade not possible
                        return Strings.RebootConditionFailed;
                    case (int)ErrorCode.UserCancelled: //Setup canceled by user.
                        return Strings.CompleteCanceled_Headline;
                    case (int)ErrorCode.DowngradeNotPossible: //Downgrade not possible
                        return Strings.Downgrade_Warning;
                    case (int)ErrorCode.Failed: //General Mainenance tool fail message
                        return FailedMessage;
                    case (int)ErrorCode.UnsupportedUpgrade: //Bundle ist installed with a different UpgradeCode. Uninstall first
                        return Strings.BundleUninstallRequired;
                    case (int)ErrorCode.InvalidCommandLine: //Wrong Command line Properties are used. Terminat the Installation.
                        // Properties are joined with a bare comma and end with one, so A and B
                        // give "A,B,". string.Format turns the StringBuilder into text.
                        var wrongProperties = new StringBuilder();
                        foreach (var property in WrongCommandLineProperties)
                        {
                            wrongProperties.Append(property + ",");
                        }
                        return String.Format(Strings.Invalid_CommandLine, wrongProperties);
                    case (int)ErrorCode.SuccessRebootInitiated: //reboot is initiated but still some VC redist reboot is necessary
                        return Strings.RestartRequiredOnVcRedist;
                    case (int)ErrorCode.SuccessRebootRequired: //Reboot is required.
                        return Strings.RestartRequired;
                    case (int)ErrorCode.RunningApplications: //Applications are blocking the Installation/Uninstallation
                        // RunningApps is inserted as given; when it is null, string.Format puts an
                        // empty string in its place.
                        return String.Format(Strings.CloseApplications, RunningApps);
                    case (int)ErrorCode.WindowsHotfixRequired: //The System requires specified Hotfixes
                        var missingHotfixes = new StringBuilder();
                        foreach (var id in HotfixIds)
                        {
                            missingHotfixes.AppendFormat(id + ",");
                        }
                        return String.Format(Strings.WindowsHotfixesMissing, missingHotfixes);
                    default:
                        return ("Error message is not defined.");
                }
            }
            set
            {
                m_ErrorMessage = value;
            }
        }

        /// <summary>
        /// The success and failure texts here are the short headline resources, chosen by whether
        /// the run was an uninstall; any other action uses the install wording.
        /// </summary>
        private string SuccessMessage
        {
            get
            {
                if (RequestedAction == LaunchAction.Uninstall)
                {
                    return Strings.Complete_Headline_Uninstall;
                }
                else
                {
                    return Strings.Complete_Headline;
                }
            }
        }

        private string FailedMessage
        {
            get
            {
                if (RequestedAction == LaunchAction.Uninstall)
                {
                    return Strings.CompleteFailed_Headline_Uninstall;
                }
                else
                {
                    return Strings.CompleteFailed_Headline;
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Writes the current properties to FilePath as UTF-8 and replaces any existing file,
        /// because append is false. ErrorMessage is evaluated once here, so the properties must be
        /// set before the call.
        /// </summary>
        public void WriteXmlLog()
        {
            BlockingProcessesXml blockingProcessesXml = new BlockingProcessesXml();
            // A null BlockingProcesses list is treated as empty, which leaves the container with
            // no processes and so omits the element from the file.
            foreach (var item in BlockingProcesses ?? Enumerable.Empty<FlexeraProcessInfo>())
            {
                blockingProcessesXml.ProcessList.Add(CreateXmlProcess(item)); 
            }

            ClmInstallationLogXml xmlLog = new ClmInstallationLogXml() 
            { 
                ExitCode = ExitCode.ToString(), 
                Message = ErrorMessage,
                BlockingProcesses = blockingProcessesXml
            };

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ClmInstallationLogXml));
            using (StreamWriter sw = new StreamWriter(FilePath, false, Encoding.UTF8))
            {
                xmlSerializer.Serialize(sw, xmlLog);
            }
        }

        public void ValidateDocument(XmlDocument doc)
        {
            // The schema is an embedded resource looked up by name. Renaming the file or the
            // default namespace changes that name, and GetManifestResourceStream then returns
            // null.
            // Closing the reader also closes the resource stream it reads.
            using (XmlReader xsdReader = new XmlTextReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Alrinor.Setup.Clm.Mba.ClmInstallationLog-1.0.xsd")))
            {
                // parsing xml data
                var document = XDocument.Load(new XmlNodeReader(doc));

                // create schema
                XmlSchemaSet schema = new XmlSchemaSet();
                // The schema is registered for the empty namespace, the same namespace the XmlRoot
                // attribute gives the root element that WriteXmlLog writes.
                schema.Add("", xsdReader);

                // validation: without a handler, the first schema error throws an
                // XmlSchemaValidationException.
                document.Validate(schema, null, false);
            }
        }
        
        #endregion

        #region private methods

        private XmlLog.ProcessXml CreateXmlProcess(FlexeraProcessInfo item)
        {
            // A Windows service is typed "Service" and every other process "Application"; the
            // process id goes into the unsigned PID attribute.
            return new XmlLog.ProcessXml { Type = (item.IsWindowsService ? "Service" : "Application"), Name = item.ProcessName, PID = item.ProcessId, Path = item.ProcessPath };
        }

        #endregion
    }
}
