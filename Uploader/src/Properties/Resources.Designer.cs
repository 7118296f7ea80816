namespace Uploader.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan = new global::System.Resources.ResourceManager("Uploader.Properties.Resources", typeof(Resources).Assembly);
        
        internal static string NorbenorHostName {
            get {
                return resourceMan.GetString("NorbenorHostName");
            }
        }
        
        internal static string S3HostName {
            get {
                return resourceMan.GetString("S3HostName");
            }
        }
        
        internal static string EncodingUrl {
            get {
                return resourceMan.GetString("EncodingUrl");
            }
        }
        
        internal static string EditMediaSuffix {
            get {
                return resourceMan.GetString("EditMediaSuffix");
            }
        }
        
        internal static string ChangePlanUrl {
            get {
                return resourceMan.GetString("ChangePlanUrl");
            }
        }
        
        internal static string SignUpUrl {
            get {
                return resourceMan.GetString("SignUpUrl");
            }
        }
        
        internal static string UpdateUrl {
            get {
                return resourceMan.GetString("UpdateUrl");
            }
        }
        
        internal static string WebInterfaceUrl {
            get {
                return resourceMan.GetString("WebInterfaceUrl");
            }
        }
        
        internal static string SendErrorUrl {
            get {
                return resourceMan.GetString("SendErrorUrl");
            }
        }
    }
}
