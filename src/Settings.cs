/*
 * Holds the test server's adjustable options: protocol values, output display flags, reader
 * hardware generation, logging choices, vend override flags and the text of display messages. Most
 * setters store the value and then raise PropertyChanged with the property's name, so bound
 * controls update. The two logging properties raise nothing. The allow and deny vend overrides
 * keep each other exclusive. The three message properties fall back to built-in defaults while
 * unset, and they warn when a first-generation reader would get a message of the wrong length.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Xml.Serialization;
using System.Windows;

namespace VendconnectTestApp
{
        [Serializable]
        public class Settings : INotifyPropertyChanged
        {

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Every setter here passes its own name as a string, so the CallerMemberName default
            /// is not relied on. When a property is renamed, its string must change too, or
            /// bindings to it stop refreshing.
            /// </summary>
            void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            #region Protocol Settings
            bool _IgnoreInvalidPackets;
            public bool IgnoreInvalidPackets {
                get
                {
                    return _IgnoreInvalidPackets;
                }
                set
                {
                    _IgnoreInvalidPackets = value;
                    NotifyPropertyChanged("IgnoreInvalidPackets");
                }
            }
            // listening port
            int _listeningPort;
            /// <summary>
            /// VcServerNetworking reads this when StartListening is called, so a change applies at
            /// the next start and not to a socket that is already listening.
            /// </summary>
            public int ListeningPort
            {
                get
                {
                    return _listeningPort;
                }
                set
                {
                    _listeningPort = value;
                    NotifyPropertyChanged("ListeningPort");
                }
            }
            int _TxDelay;
            public int TxDelay
            {
                get
                {
                    return _TxDelay;
                }
                set
                {
                    _TxDelay = value;
                    NotifyPropertyChanged("TxDelay");
                }
            }
            int _vendPrice;
            public int VendPrice
            {
                get
                {
                    return _vendPrice;
                }
                set
                {
                    _vendPrice = value;
                    NotifyPropertyChanged("VendPrice");
                }
            }
            /// <summary>
            /// Defaults to 3; the other protocol settings start at their type's default value.
            /// </summary>
            int _DisplayMessageTime = 3;

        public int DisplayMessageTime {
                get
                {
                    return _DisplayMessageTime;
                }
                set
                {
                    _DisplayMessageTime = value;
                    NotifyPropertyChanged("DisplayMessageTime");
                }
            }
            #endregion

            #region output settings
            bool _verboseOutput;
            public bool VerboseOutput
            {
                get
                {
                    return _verboseOutput;
                }
                set
                {
                    _verboseOutput = value;
                    NotifyPropertyChanged("VerboseOutput");
                }
            }

           bool _colorizeOutput;
            public bool ColorizeOutput
            {
                get
                {
                    return _colorizeOutput;
                }
                set
                {
                    _colorizeOutput = value;
                    NotifyPropertyChanged("ColorizeOutput");
                }
            }

            bool _autoScroll;
            public bool AutoScroll
            {
                get
                {
                    return _autoScroll;
                }
                set
                {
                    _autoScroll = value;
                    NotifyPropertyChanged("AutoScroll");
                }
            }

           bool _prefixWithTimestamp;
            public bool PrefixWithTimestamp
            {
                get
                {
                    return _prefixWithTimestamp;
                }
                set
                {
                    _prefixWithTimestamp = value;
                    NotifyPropertyChanged("PrefixWithTimestamp");
                }
            }

            bool _prefixConversationOutput;
            public bool PrefixConversationOutput
            {
                get
                {
                    return _prefixConversationOutput;
                }
                set
                {
                    _prefixConversationOutput = value;
                    NotifyPropertyChanged("PrefixConversationOutput");
                }
            }

            /// <summary>
            /// _CheckMessageLength reads this when a message is set. Changing it afterwards does
            /// not recheck messages that are already stored.
            /// </summary>
            ReaderHardwareType _hwVersion;
            public ReaderHardwareType HardwareVersion
            {
                get
                {
                    return _hwVersion;
                }
                set
                {
                    _hwVersion = value;
                    NotifyPropertyChanged("HardwareVersion");
                }
            }

        #region logging settings

        /// <summary>
        /// Neither logging property raises PropertyChanged, so bound controls are not refreshed
        /// when these values change. LogSettings writes both directly.
        /// </summary>
        private bool _enableLogging = false;
        public bool EnableLogging 
        { 
            get { return _enableLogging; }
            set { _enableLogging = value; }
        }
        private string _logfilename = null;
        public string logFileName 
        { 
            get { return _logfilename; }
            set { _logfilename = value; }
        }

        #endregion

        #endregion

        #region custom vend responses
        bool _DenyNextAuthenticationOverride;
        public bool DenyNextAuthenticationOverride
        {
            get { return _DenyNextAuthenticationOverride; }
            set
            {
                _DenyNextAuthenticationOverride = value;
                NotifyPropertyChanged("DenyNextAuthenticationOverride");
            }
        }

        bool _AllowNextVendOverride;
        public bool AllowNextVendOverride
        {
            get { return _AllowNextVendOverride; }
            set
            {
                _AllowNextVendOverride = value;
                // Setting Allow to true goes through the Deny property with false. Deny's setter
                // then notifies its own change, and Allow's notification follows, so subscribers
                // see both flags update.
                if (_AllowNextVendOverride)
                    DenyNextVendOverride = false;
                NotifyPropertyChanged("AllowNextVendOverride");
            }
        }

        bool _DenyNextVendOverride;
        public bool DenyNextVendOverride
        {
            get { return _DenyNextVendOverride; }
            set
            {
                _DenyNextVendOverride = value;
                // Only a true value clears the other flag, so the two setters cannot recurse: the
                // nested call receives false and stops. Setting either flag to false leaves the
                // other unchanged, so both may be false at once.
                if (_DenyNextVendOverride)
                    AllowNextVendOverride = false;
                NotifyPropertyChanged("DenyNextVendOverride");
            }
        }
        #endregion

        #region standard/custom vend responses
        /// <summary>
        /// Each default message is exactly 32 characters, trailing spaces included, which matches
        /// the length named in the compatibility warning. Keep that length when editing any of
        /// them.
        /// </summary>
        string _defaultVendDeniedMessage = "Denied; Sorry...Balance Too Low ";
        /// <summary>
        /// Null means unset. The getter then returns the default, and assigning null again brings
        /// the default back.
        /// </summary>
        string _vendDeniedMessage = null;

        /// <summary>
        /// Only warns, by showing a message box; the value is kept anyway. Null, which brings back
        /// the default, is not checked.
        /// </summary>
        void _CheckMessageLength(string message)
        {
            if (HardwareVersion == ReaderHardwareType.FirstGeneration && message != null && message.Length != VendConnenctUtil.dislpayMessageLength)
            {
                    string errorText = string.Format("The first generation reader hardware requires a message length of exactly 32 characters. The supplied message is {0} characters in length. This may cause errors from the reader.", message.Length);
                    MessageBox.Show(errorText,"Compatibility warning");
            }
        }
        public string VendDeniedMessage
        {
            // Because of this fallback the getter never returns null, but an empty string is
            // returned as set.
            get
            {
                if (_vendDeniedMessage == null)
                    return _defaultVendDeniedMessage;
                else
                    return _vendDeniedMessage;
            }
            set
            {
                // The value is stored before the length check, so it is kept even when the warning
                // appears. The check shows a modal message box from inside the setter, so the
                // assignment returns only after the box is dismissed.
                _vendDeniedMessage = value;
                _CheckMessageLength(value);
                NotifyPropertyChanged("VendDeniedMessage");
            }
        }

        string _defaultVendDenyOverrideMessage = "Vend denied by  override option ";
        string _VendDenyOverrideMessage = null;

        public string VendDenyOverrideMessage
        {
            get
            {
                if (_VendDenyOverrideMessage == null)
                    return _defaultVendDenyOverrideMessage;
                else
                    return _VendDenyOverrideMessage;
            }
            set
            {
                _VendDenyOverrideMessage = value;
                _CheckMessageLength(value);
                NotifyPropertyChanged("VendDenyOverrideMessage");
            }
        }

        string _defaultBootRecordReceivedMessage = "Boot record received by server  ";
        string _BootRecordReceivedMessage = null;
        public string BootRecordReceivedMessage
        {
            get
            {
                if (_BootRecordReceivedMessage == null)
                    return _defaultBootRecordReceivedMessage;
                else
                    return _BootRecordReceivedMessage;
            }
            set
            {
                _BootRecordReceivedMessage = value;
                _CheckMessageLength(value);
                NotifyPropertyChanged("BootRecordReceivedMessage");
            }
        }
        #endregion

        #region other responses
        bool _allowNegativeVend = false;
        public bool AllowNegativeVend
        {
            get { return _allowNegativeVend; }
            set
            {
                _allowNegativeVend = value;
                NotifyPropertyChanged("AllowNegativeVend");
            }
        }
        #endregion
    }
}
