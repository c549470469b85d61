/*
 * Reads the installer's RunInstaller attribute and its child installers instead of installing: one
 * process installer running as LocalSystem and one service installer under the name BTD200 gives
 * itself. Single fails if either kind is there zero times or more than once.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace LW_Server.Tests
{
    // What InstallUtil would register on Windows, followed through the installer
    public class InstallerTests
    {
        [Fact]
        public void InstallerRegistersTheServiceUnderItsNameAsLocalSystem()
        {
            ServiceHost.Prepare();
            var installer = new ProjectInstaller();

            Assert.True(((RunInstallerAttribute)Attribute.GetCustomAttribute(typeof(ProjectInstaller), typeof(RunInstallerAttribute))).RunInstaller);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal(new BTD200(new string[0]).ServiceName, installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }
    }
}
