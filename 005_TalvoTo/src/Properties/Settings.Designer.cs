#pragma warning disable 1591

namespace TalvoTo.Properties {
    
    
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
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\Qlogs")]
        public string LogFileFolder {
            get {
                return ((string)(this["LogFileFolder"]));
            }
            set {
                this["LogFileFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public ulong MaxRecordingFileSize {
            get {
                return ((ulong)(this["MaxRecordingFileSize"]));
            }
            set {
                this["MaxRecordingFileSize"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoOpenALRAVIK {
            get {
                return ((bool)(this["AutoOpenALRAVIK"]));
            }
            set {
                this["AutoOpenALRAVIK"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HasOpenedALRAVIK {
            get {
                return ((bool)(this["HasOpenedALRAVIK"]));
            }
            set {
                this["HasOpenedALRAVIK"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IgnoreSkipEntry {
            get {
                return ((bool)(this["IgnoreSkipEntry"]));
            }
            set {
                this["IgnoreSkipEntry"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowStageMatrixWindow {
            get {
                return ((bool)(this["ShowStageMatrixWindow"]));
            }
            set {
                this["ShowStageMatrixWindow"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ProductionOn2ndScreen {
            get {
                return ((bool)(this["ProductionOn2ndScreen"]));
            }
            set {
                this["ProductionOn2ndScreen"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ADBFolder {
            get {
                return ((string)(this["ADBFolder"]));
            }
            set {
                this["ADBFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CygwinFolder {
            get {
                return ((string)(this["CygwinFolder"]));
            }
            set {
                this["CygwinFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProductionMachineID {
            get {
                return ((string)(this["ProductionMachineID"]));
            }
            set {
                this["ProductionMachineID"] = value;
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
