/*
 * Registers the service for installation: automatic start under the NetworkService account,
 * service name WelveRa.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WelveRa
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
