/*
 * Holds an id, a string, a timestamp and a string-to-string map as one JSON-mapped object. Each
 * setter stores a value and raises PropertyChanged only when it differs from the current one, and
 * RaisePropertyChanged fills in the property's name automatically.
 */
#pragma warning disable // Disable all warnings

namespace API {
    using System = global::System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
    public class VinHistoryDto : System.ComponentModel.INotifyPropertyChanged {
        
        private System.Nullable<int> _id;
        
        private string _vin;
        
        private System.Nullable<System.DateTime> _createdAt;
        
        private global::System.Collections.Generic.IDictionary<string, string> _data;
        
        /// <summary>
        /// Id is nullable, so a missing JSON key leaves it null rather than 0; an explicit JSON
        /// null is rejected on read.
        /// </summary>
        [global::Newtonsoft.Json.JsonPropertyAttribute("id", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<int> Id {
            get {
                return _id;
            }
            set {
                if ((_id != value)) {
                    _id = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("vin", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Vin {
            get {
                return _vin;
            }
            set {
                if ((_vin != value)) {
                    _vin = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("createdAt", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<System.DateTime> CreatedAt {
            get {
                return _createdAt;
            }
            set {
                // DateTime equality compares only ticks, so a value that differs from the stored
                // one only in Kind, such as Utc versus Local at the same ticks, counts as
                // unchanged and raises no event.
                if ((_createdAt != value)) {
                    _createdAt = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("data", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public global::System.Collections.Generic.IDictionary<string, string> Data {
            get {
                return _data;
            }
            set {
                // The map is compared by reference, so editing its entries in place raises no
                // event.
                if ((_data != value)) {
                    _data = value;
                    RaisePropertyChanged();
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Reading the event into a local avoids a race with a concurrent unsubscribe.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
    
}

#pragma warning restore
