/*
 * Checks that the host can reach ClmBa through the BootstrapperCore.config copied beside the
 * tests. The config's host element names an assembly, and that assembly's one
 * BootstrapperApplication attribute must name ClmBa. ClmBa must derive from
 * BootstrapperApplication and be creatable through a parameterless constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Alrinor.Setup.Clm.Mba.Tests
{
    public class StartTests
    {
        [Fact]
        public void BurnHostFindsAndCreatesClmBaFromTheShippedConfig()
        {
            // As BootstrapperCore's factory does: the config beside the BA names the host
            // assembly, whose BootstrapperApplication attribute names the class to create.
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperCore.config");
            // XElement.Element returns null for a missing element, so a config without
            // wix.bootstrapper or host fails here with a NullReferenceException rather than at an
            // assertion.
            var host = XDocument.Load(configPath).Root.Element("wix.bootstrapper").Element("host");
            var assembly = Assembly.Load(host.Attribute("assemblyName").Value);

            var attribute = assembly.GetCustomAttributes(typeof(BootstrapperApplicationAttribute), false)
                .Cast<BootstrapperApplicationAttribute>().Single();

            Assert.Equal(typeof(ClmBa), attribute.BootstrapperApplicationType);
            Assert.True(typeof(BootstrapperApplication).IsAssignableFrom(attribute.BootstrapperApplicationType));
            Assert.IsType<ClmBa>(Activator.CreateInstance(attribute.BootstrapperApplicationType));
        }
    }
}
