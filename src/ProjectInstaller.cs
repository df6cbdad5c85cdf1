using System.ComponentModel;
using System.Configuration.Install;

namespace Daldeno.Integrate
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Installs the service as _DaldenoIntegrate under LocalSystem, started automatically.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
