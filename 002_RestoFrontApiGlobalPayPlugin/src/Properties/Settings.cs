/*
 * Gives strongly typed, read-only access to application-scoped settings through one shared
 * Settings.Default instance. Each property looks up its value by name in the base settings store
 * and casts it to the property's type, falling back to the default in its attribute when
 * configuration omits it. TerminalPlugin reads these at the point of use. LocalPort feeds the
 * status listener; ComPort, EposNumber, Currency and Timeout feed the terminal calls; LogPath and
 * EnableLogs feed the library log; CafeSessionClosingReport decides whether session closing
 * triggers the report.
 */
namespace Resto.Front.Api.GlobalPayPlugin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.8.1.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Wrapped by ApplicationSettingsBase.Synchronized so that the single instance can be read
        /// from both the listener task and the UI callbacks.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Kept as a string. ListenBroadCast parses it with int.Parse, and PrintReport passes the
        /// same string to ConcertBroadCastMode_, so the library and the listener share one port
        /// value (default 20100).
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20100")]
        public string LocalPort {
            get {
                return ((string)(this["LocalPort"]));
            }
        }
        
        /// <summary>
        /// Sent as the currency of the end-of-day request only. The REPORT request that follows
        /// sends 0.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("826")]
        public int Currency {
            get {
                return ((int)(this["Currency"]));
            }
        }

        /// <summary>
        /// When true, the constructor subscribes to cafe session closing so the end-of-day routine
        /// runs then as well. The button is added either way.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CafeSessionClosingReport {
            get {
                return ((bool)(this["CafeSessionClosingReport"]));
            }
        }

        /// <summary>
        /// Sent as the EPOS number in both the EOD and the REPORT request.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int EposNumber {
            get {
                return ((int)(this["EposNumber"]));
            }
        }
        
        /// <summary>
        /// Cast to UInt32 and given to ConcertStart_ as the serial port number. The port is opened
        /// at 9600 baud, 7 data bits, even parity, 1 stop bit and no flow control.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public int ComPort {
            get {
                return ((int)(this["ComPort"]));
            }
        }
        
        /// <summary>
        /// Empty by default. PrintReport then uses the CashServer Logs folder under the expanded
        /// %appdata% path for the library log.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LogPath {
            get {
                return ((string)(this["LogPath"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PrintTwice {
            get {
                return ((bool)(this["PrintTwice"]));
            }
        }
        
        /// <summary>
        /// Multi-line text with {order}, {table} and {date} placeholders, its lines separated by CR
        /// LF.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("********************\r\nOrder {order} \r\nTable {table}\r\nOpened {date}\r\nTransaction" +
            " declined.\r\nOrder has not been paid.\r\n********************")]
        public string ErrorCheque {
            get {
                return ((string)(this["ErrorCheque"]));
            }
        }
        
        /// <summary>
        /// PrintReport turns this into 1 or 0 for ConcertLog_.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool EnableLogs {
            get {
                return ((bool)(this["EnableLogs"]));
            }
        }

        /// <summary>
        /// PrintReport multiplies this by 1000 to get the timeout passed to each
        /// ConcertTransaction_, so the default 240 becomes 240000.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("240")]
        public int Timeout {
            get {
                return ((int)(this["Timeout"]));
            }
        }
    }
}
