namespace ObdeVo.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.SettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://nfe.jallemex.example/Webservices/wsNfe.asmx")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ObdeVo_br_com_jallemex_nfe_wsNFe {
            get {
                return ((string)(this["ObdeVo_br_com_jallemex_nfe_wsNFe"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EnvNF")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string vPastaXMLEnvio {
            get {
                return ((string)(this["vPastaXMLEnvio"]));
            }
        }
    }
}
