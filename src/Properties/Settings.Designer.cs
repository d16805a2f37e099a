//------------------------------------------------------------------------------
// The plug-in's receipt settings: the names of the text-after-cheque sections whose contents are
// added to the EFR receipt's header and footer. Each defaults to its own name. PluginPin, the PIN
// that the plug-in authenticates with at the host, has no default: it is set in the host's config.
//------------------------------------------------------------------------------

namespace Brarovo.Front.Api.EfstaAt.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AdditionalToFiscalReceiptHeaderStart")]
        public string AdditionalToFiscalReceiptHeaderStart {
            get {
                return ((string)(this["AdditionalToFiscalReceiptHeaderStart"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AdditionalToFiscalReceiptHeaderEnd")]
        public string AdditionalToFiscalReceiptHeaderEnd {
            get {
                return ((string)(this["AdditionalToFiscalReceiptHeaderEnd"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AdditionalToFiscalReceiptFooterStart")]
        public string AdditionalToFiscalReceiptFooterStart {
            get {
                return ((string)(this["AdditionalToFiscalReceiptFooterStart"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AdditionalToFiscalReceiptFooterEnd")]
        public string AdditionalToFiscalReceiptFooterEnd {
            get {
                return ((string)(this["AdditionalToFiscalReceiptFooterEnd"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PluginPin {
            get {
                return ((string)(this["PluginPin"]));
            }
        }
    }
}
