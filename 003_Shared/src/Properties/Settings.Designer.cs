#pragma warning disable 1591

namespace Shared.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserL1Password {
            get {
                return ((string)(this["UserL1Password"]));
            }
            set {
                this["UserL1Password"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("L2_PASSWORD_PLACEHOLDER")]
        public string UserL2Password {
            get {
                return ((string)(this["UserL2Password"]));
            }
            set {
                this["UserL2Password"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("L3_PASSWORD_PLACEHOLDER")]
        public string UserL3Password {
            get {
                return ((string)(this["UserL3Password"]));
            }
            set {
                this["UserL3Password"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("L9_PASSWORD_PLACEHOLDER")]
        public string UserL9Password {
            get {
                return ((string)(this["UserL9Password"]));
            }
            set {
                this["UserL9Password"] = value;
            }
        }
    }
}

#pragma warning restore 1591
