namespace BRINOVIO.RCUpdateLauncher.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://updatemanager.vendor.example/UpdateManager.asmx")]
        public string BRINOVIO_RCUpdateLauncher_UpdateManagerWS_UpdateManager {
            get {
                return ((string)(this["BRINOVIO_RCUpdateLauncher_UpdateManagerWS_UpdateManager"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ftp://ftp.vendor.example/Installers/BRINOVIO.RCUpdater/RCU.zip")]
        public string RCUpdaterFtpUrl {
            get {
                return ((string)(this["RCUpdaterFtpUrl"]));
            }
        }
    }
}
