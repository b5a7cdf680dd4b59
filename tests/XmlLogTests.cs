/*
 * Tests the result log written after a run. WriteAndValidate writes the log to a fresh temp file,
 * reloads it, validates it against the log's schema and deletes the file. The facts then check
 * several things: the exit code, message and blocking-process elements; that a successful run has
 * no BlockingProcesses element; that a missing ExitCode fails validation; and how ErrorMessage is
 * chosen from exit code, action and the collected lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Alrinor.Setup.Clm.Mba.UI.Resources;
using DetectRunningFlexera;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Alrinor.Setup.Clm.Mba.Tests
{
    public class XmlLogTests
    {
        private static XmlDocument WriteAndValidate(XmlLog log)
        {
            // As ClmBa.OnShutdown does after an install.
            log.WriteXmlLog();
            var doc = new XmlDocument();
            doc.Load(log.FilePath);
            log.ValidateDocument(doc);
            // Deletion is reached only after validation passes, so a throwing ValidateDocument
            // leaves the file in the temp folder.
            File.Delete(log.FilePath);
            return doc;
        }

        private static string TempLog()
        {
            // A new GUID per call keeps the logs of separate cases from sharing one file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        }

        [Fact]
        public void ResultLogOfARunBlockedByRunningApplicationsNamesThemAndTheirProcesses()
        {
            var log = new XmlLog(TempLog())
            {
                ExitCode = 15618,
                RequestedAction = LaunchAction.Install,
                RunningApps = "- clm.exe (pid: 4711)\n- lmgrd.exe (windows service)\n"
            };
            log.BlockingProcesses.Add(new FlexeraProcessInfo { ProcessName = "clm.exe", ProcessId = 4711, ProcessPath = @"C:\CLM\clm.exe" });
            // Only the second entry sets IsWindowsService, so its element must carry Type Service
            // while the first gets Application.
            log.BlockingProcesses.Add(new FlexeraProcessInfo { ProcessName = "lmgrd.exe", ProcessId = 815, ProcessPath = @"C:\License-Server\lmgrd.exe", IsWindowsService = true });

            var doc = WriteAndValidate(log);

            Assert.Equal("15618", doc.SelectSingleNode("/ClmInstallationLog/ExitCode").InnerText);
            var message = doc.SelectSingleNode("/ClmInstallationLog/Message").InnerText;
            Assert.Contains("- clm.exe (pid: 4711)", message);
            Assert.Contains("- lmgrd.exe (windows service)", message);
            var processes = doc.SelectNodes("/ClmInstallationLog/BlockingProcesses/Process").Cast<XmlElement>()
                .Select(p => string.Join("|", p.GetAttribute("Type"), p.GetAttribute("Name"), p.GetAttribute("PID"), p.GetAttribute("Path")));
            // The expected order is the insertion order, and each element carries its PID as the
            // decimal ProcessId.
            Assert.Equal(new[] { @"Application|clm.exe|4711|C:\CLM\clm.exe", @"Service|lmgrd.exe|815|C:\License-Server\lmgrd.exe" }, processes);

            var success = WriteAndValidate(new XmlLog(TempLog()) { ExitCode = 0, RequestedAction = LaunchAction.Install });
            // A log with exit code 0 and an empty BlockingProcesses list must have no
            // BlockingProcesses element at all, not an empty one.
            Assert.Null(success.SelectSingleNode("/ClmInstallationLog/BlockingProcesses"));

            var withoutExitCode = new XmlDocument();
            withoutExitCode.LoadXml("<ClmInstallationLog><Message>done</Message></ClmInstallationLog>");
            // ValidateDocument works on any loaded document without a written file, and it reports
            // a missing ExitCode by throwing.
            Assert.Throws<XmlSchemaValidationException>(() => new XmlLog(TempLog()).ValidateDocument(withoutExitCode));
        }

        [Fact]
        public void ErrorMessageFollowsTheExitCodeUnlessAMessageIsSet()
        {
            // An ErrorMessage that is set explicitly wins over any text derived from ExitCode.
            Assert.Equal("refused", new XmlLog(TempLog()) { ExitCode = 1603, ErrorMessage = "refused" }.ErrorMessage);

            var install = new XmlLog(TempLog()) { ExitCode = 0, RequestedAction = LaunchAction.Install };
            var uninstall = new XmlLog(TempLog()) { ExitCode = 0, RequestedAction = LaunchAction.Uninstall };
            // With exit code 0, the message is the completion headline that matches the requested
            // action.
            Assert.Equal(Strings.Complete_Headline, install.ErrorMessage);
            Assert.Equal(Strings.Complete_Headline_Uninstall, uninstall.ErrorMessage);
            Assert.NotEqual(install.ErrorMessage, uninstall.ErrorMessage);

            var commandLine = new XmlLog(TempLog()) { ExitCode = 1639 };
            commandLine.WrongCommandLineProperties.Add("xmllog");
            commandLine.WrongCommandLineProperties.Add("ROOTPATH");
            // Each property name is followed by a comma, so the two names give "xmllog,ROOTPATH,"
            // with a trailing comma.
            Assert.Equal(string.Format(Strings.Invalid_CommandLine, "xmllog,ROOTPATH,"), commandLine.ErrorMessage);

            var hotfixes = new XmlLog(TempLog()) { ExitCode = 61575 };
            hotfixes.HotfixIds.AddRange(new[] { "KB2919442", "KB2919355" });
            // Hotfix ids are joined the same way, each followed by a comma, including the last.
            Assert.Equal(string.Format(Strings.WindowsHotfixesMissing, "KB2919442,KB2919355,"), hotfixes.ErrorMessage);

            // An exit code with no mapped text falls back to this fixed sentence.
            Assert.Equal("Error message is not defined.", new XmlLog(TempLog()) { ExitCode = 42 }.ErrorMessage);
        }
    }
}
