/*
 * Declares an installer class that installation tools find and run because it is marked
 * RunInstaller(true).
 */
using System.ComponentModel;

namespace UICS_Server_Service
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
