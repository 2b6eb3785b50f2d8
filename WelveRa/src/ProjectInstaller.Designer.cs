namespace WelveRa
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.welveRaProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.welveRaInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // welveRaProcessInstaller
            // 
            this.welveRaProcessInstaller.Account = System.ServiceProcess.ServiceAccount.NetworkService;
            this.welveRaProcessInstaller.Password = null;
            this.welveRaProcessInstaller.Username = null;
            // 
            // welveRaInstaller
            // 
            this.welveRaInstaller.Description = "The Dorvirio Licensing Manager facilitates floating licenses for Dorvirio products" +
    ".";
            this.welveRaInstaller.DisplayName = "Dorvirio LM";
            this.welveRaInstaller.ServiceName = "WelveRa";
            this.welveRaInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.welveRaProcessInstaller,
            this.welveRaInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller welveRaProcessInstaller;
        private System.ServiceProcess.ServiceInstaller welveRaInstaller;
    }
}
