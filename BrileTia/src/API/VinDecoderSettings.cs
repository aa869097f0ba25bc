/*
 * Carries a set of string-keyed lookup tables as one JSON-mapped object that notifies listeners
 * when a table is replaced. Each property is a dictionary bound to its own JSON key, and its
 * setter raises PropertyChanged only when the assigned reference differs from the stored one. The
 * setter keeps the given instance itself, so the caller and this object share the same dictionary.
 */
#pragma warning disable // Disable all warnings

namespace API {
    using System = global::System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
    public class VinDecoderSettings : System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Maps each key to a list of strings, so one key can carry several values; the list keeps
        /// the order of the JSON array.
        /// </summary>
        private global::System.Collections.Generic.IDictionary<string, global::System.Collections.Generic.List<string>> _vin123;
        
        private global::System.Collections.Generic.IDictionary<string, string> _vin10;
        
        private global::System.Collections.Generic.IDictionary<string, string> _vin11;
        
        /// <summary>
        /// Two-level table: the outer key selects an inner string-to-string dictionary, so a lookup
        /// needs both keys.
        /// </summary>
        private global::System.Collections.Generic.IDictionary<string, global::System.Collections.Generic.IDictionary<string, string>> _vin78;
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("vin123", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public global::System.Collections.Generic.IDictionary<string, global::System.Collections.Generic.List<string>> Vin123 {
            get {
                return _vin123;
            }
            set {
                // Dictionaries compare by reference here, so adding, removing or changing entries
                // inside the current dictionary raises no event; only assigning a different
                // instance does, even one with equal contents.
                if ((_vin123 != value)) {
                    _vin123 = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("vin10", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public global::System.Collections.Generic.IDictionary<string, string> Vin10 {
            get {
                return _vin10;
            }
            set {
                if ((_vin10 != value)) {
                    _vin10 = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("vin11", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public global::System.Collections.Generic.IDictionary<string, string> Vin11 {
            get {
                return _vin11;
            }
            set {
                if ((_vin11 != value)) {
                    _vin11 = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// An explicit JSON null for any of these tables is rejected on read, and a null table is
        /// left out on write.
        /// </summary>
        [global::Newtonsoft.Json.JsonPropertyAttribute("vin78", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public global::System.Collections.Generic.IDictionary<string, global::System.Collections.Generic.IDictionary<string, string>> Vin78 {
            get {
                return _vin78;
            }
            set {
                if ((_vin78 != value)) {
                    _vin78 = value;
                    RaisePropertyChanged();
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The local copy guards against the handler being removed between the check and the
            // call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
    
}

#pragma warning restore
