namespace JalleRix.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Settings_version {
            get {
                return ((string)(this["Settings_version"]));
            }
            set {
                this["Settings_version"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SBSO_url {
            get {
                return ((string)(this["SBSO_url"]));
            }
            set {
                this["SBSO_url"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SBSO_username {
            get {
                return ((string)(this["SBSO_username"]));
            }
            set {
                this["SBSO_username"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SBSO_password {
            get {
                return ((string)(this["SBSO_password"]));
            }
            set {
                this["SBSO_password"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_server {
            get {
                return ((string)(this["MELRETIX_server"]));
            }
            set {
                this["MELRETIX_server"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_company {
            get {
                return ((string)(this["MELRETIX_company"]));
            }
            set {
                this["MELRETIX_company"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_database {
            get {
                return ((string)(this["MELRETIX_database"]));
            }
            set {
                this["MELRETIX_database"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_DB_username {
            get {
                return ((string)(this["MELRETIX_DB_username"]));
            }
            set {
                this["MELRETIX_DB_username"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_DB_password {
            get {
                return ((string)(this["MELRETIX_DB_password"]));
            }
            set {
                this["MELRETIX_DB_password"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_allocated_budget {
            get {
                return ((string)(this["MELRETIX_allocated_budget"]));
            }
            set {
                this["MELRETIX_allocated_budget"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_fixed_budget {
            get {
                return ((string)(this["MELRETIX_fixed_budget"]));
            }
            set {
                this["MELRETIX_fixed_budget"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX2DALTETEC_bmon_month {
            get {
                return ((string)(this["MELRETIX2DALTETEC_bmon_month"]));
            }
            set {
                this["MELRETIX2DALTETEC_bmon_month"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_cfr_name {
            get {
                return ((string)(this["MELRETIX_cfr_name"]));
            }
            set {
                this["MELRETIX_cfr_name"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_gag_name {
            get {
                return ((string)(this["MELRETIX_gag_name"]));
            }
            set {
                this["MELRETIX_gag_name"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MELRETIX_costctr_name {
            get {
                return ((string)(this["MELRETIX_costctr_name"]));
            }
            set {
                this["MELRETIX_costctr_name"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int MELRETIX_budget_year {
            get {
                return ((int)(this["MELRETIX_budget_year"]));
            }
            set {
                this["MELRETIX_budget_year"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int MELRETIX_clear_budget {
            get {
                return ((int)(this["MELRETIX_clear_budget"]));
            }
            set {
                this["MELRETIX_clear_budget"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int MELRETIX2DALTETEC_bmon_date {
            get {
                return ((int)(this["MELRETIX2DALTETEC_bmon_date"]));
            }
            set {
                this["MELRETIX2DALTETEC_bmon_date"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int MELRETIX2DALTETEC_bmon_year {
            get {
                return ((int)(this["MELRETIX2DALTETEC_bmon_year"]));
            }
            set {
                this["MELRETIX2DALTETEC_bmon_year"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MELRETIX_use_parent_budget {
            get {
                return ((bool)(this["MELRETIX_use_parent_budget"]));
            }
            set {
                this["MELRETIX_use_parent_budget"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MELRETIX_overwrite_budgetcodes {
            get {
                return ((bool)(this["MELRETIX_overwrite_budgetcodes"]));
            }
            set {
                this["MELRETIX_overwrite_budgetcodes"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MELRETIX_clear_only_budgetcode_filter {
            get {
                return ((bool)(this["MELRETIX_clear_only_budgetcode_filter"]));
            }
            set {
                this["MELRETIX_clear_only_budgetcode_filter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MELRETIX2DALTETEC_budgetcode {
            get {
                return ((bool)(this["MELRETIX2DALTETEC_budgetcode"]));
            }
            set {
                this["MELRETIX2DALTETEC_budgetcode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MELRETIX2DALTETEC_costctr {
            get {
                return ((bool)(this["MELRETIX2DALTETEC_costctr"]));
            }
            set {
                this["MELRETIX2DALTETEC_costctr"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MELRETIX2DALTETEC_bmon {
            get {
                return ((bool)(this["MELRETIX2DALTETEC_bmon"]));
            }
            set {
                this["MELRETIX2DALTETEC_bmon"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DALTETEC2MELRETIX_budgetentry {
            get {
                return ((bool)(this["DALTETEC2MELRETIX_budgetentry"]));
            }
            set {
                this["DALTETEC2MELRETIX_budgetentry"] = value;
            }
        }
    }
}
