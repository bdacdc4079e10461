namespace Resto.Front.Plugin.TalsaVan.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.7.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://mysite.server.talsavan.ru/")]
        public string TALSAVAN_LK_URL {
            get {
                return ((string)(this["TALSAVAN_LK_URL"]));
            }
            set {
                this["TALSAVAN_LK_URL"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string TALSAVAN_VERSION {
            get {
                return ((string)(this["TALSAVAN_VERSION"]));
            }
            set {
                this["TALSAVAN_VERSION"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("admin")]
        public string TALSAVAN_LK_USER {
            get {
                return ((string)(this["TALSAVAN_LK_USER"]));
            }
            set {
                this["TALSAVAN_LK_USER"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("************")]
        public string TALSAVAN_LK_PASS {
            get {
                return ((string)(this["TALSAVAN_LK_PASS"]));
            }
            set {
                this["TALSAVAN_LK_PASS"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("sbp_default")]
        public string psType {
            get {
                return ((string)(this["psType"]));
            }
            set {
                this["psType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool transferCart {
            get {
                return ((bool)(this["transferCart"]));
            }
            set {
                this["transferCart"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int requestsTimeOut {
            get {
                return ((int)(this["requestsTimeOut"]));
            }
            set {
                this["requestsTimeOut"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1111")]
        public string iikoUserPin {
            get {
                return ((string)(this["iikoUserPin"]));
            }
            set {
                this["iikoUserPin"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool removePrepays {
            get {
                return ((bool)(this["removePrepays"]));
            }
            set {
                this["removePrepays"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("************")]
        public string transportApiKey {
            get {
                return ((string)(this["transportApiKey"]));
            }
            set {
                this["transportApiKey"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api-ru.iiko.services")]
        public string transportApiUrl {
            get {
                return ((string)(this["transportApiUrl"]));
            }
            set {
                this["transportApiUrl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid transportOrganisationId {
            get {
                return ((global::System.Guid)(this["transportOrganisationId"]));
            }
            set {
                this["transportOrganisationId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool closeDeliveryOrder {
            get {
                return ((bool)(this["closeDeliveryOrder"]));
            }
            set {
                this["closeDeliveryOrder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool paidOrder {
            get {
                return ((bool)(this["paidOrder"]));
            }
            set {
                this["paidOrder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("BeforeHeader")]
        public string qrLocation {
            get {
                return ((string)(this["qrLocation"]));
            }
            set {
                this["qrLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Просканируй QR-код для оплаты")]
        public string qrCaption {
            get {
                return ((string)(this["qrCaption"]));
            }
            set {
                this["qrCaption"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("small")]
        public string qrSize {
            get {
                return ((string)(this["qrSize"]));
            }
            set {
                this["qrSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("high")]
        public string qrCorrection {
            get {
                return ((string)(this["qrCorrection"]));
            }
            set {
                this["qrCorrection"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool handleAllOrdersTypes {
            get {
                return ((bool)(this["handleAllOrdersTypes"]));
            }
            set {
                this["handleAllOrdersTypes"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2" +
            "001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  <string>0" +
            "0000000-0000-0000-0000-000000000000</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection forcedPaymentsTypesIds {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["forcedPaymentsTypesIds"]));
            }
            set {
                this["forcedPaymentsTypesIds"] = value;
            }
        }
    }
}
