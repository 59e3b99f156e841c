using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Configuration;

namespace WelmeRel.SmsProxyService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            // An app setting named ServiceName overrides the designer defaults so several copies
            // can be installed side by side; when the key is absent the name stays
            // "SmsProxyService". The setting is read from the service's own configuration file,
            // not from that of the program that runs the installer.
            KeyValueConfigurationElement serviceName = ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location).AppSettings.Settings["ServiceName"];
            if (serviceName != null)
            {
                // ServiceName and DisplayName are both set to the same value, so the designer's
                // separate display text is replaced too.
                serviceInstaller1.ServiceName = serviceName.Value;
                serviceInstaller1.DisplayName = serviceName.Value;
            }
        }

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

        ///<summary>
        ///Required method for Designer support - do not modify
        ///the contents of this method with the code editor.
        ///</summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Sms Proxy Windows Service";
            this.serviceInstaller1.DisplayName = "Sms Proxy Service";
            this.serviceInstaller1.ServiceName = "SmsProxyService";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
    }
}
