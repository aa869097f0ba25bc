/*
 * Holds one user record as a JSON-mapped object whose setters notify listeners through
 * INotifyPropertyChanged. Each setter stores the new value and calls RaisePropertyChanged only
 * when it differs from the current one, so assigning an equal value raises no event. Every
 * property is nullable, so a JSON key that is missing simply leaves it null. RaisePropertyChanged
 * is the path every property uses, and a subclass may override it.
 */
#pragma warning disable // Disable all warnings

namespace API {
    using System = global::System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
    public class Users : System.ComponentModel.INotifyPropertyChanged {
        
        private string _firstName;
        
        private string _lastName;
        
        private string _login;
        
        private string _password;
        
        private System.Nullable<bool> _admin;

        private string _mac;

        /// <summary>
        /// DisallowNull lets the key be absent on read but makes Newtonsoft reject an explicit JSON
        /// null, while Ignore leaves the key out on write whenever the value is null; the same pair
        /// applies to every property here.
        /// </summary>
        [global::Newtonsoft.Json.JsonPropertyAttribute("firstName", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public string FirstName {
            get {
                return _firstName;
            }
            set {
                // String != compares contents, so assigning a different string object with the
                // same characters stores nothing and raises no event.
                if ((_firstName != value)) {
                    _firstName = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("lastName", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LastName {
            get {
                return _lastName;
            }
            set {
                if ((_lastName != value)) {
                    _lastName = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("login", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Login {
            get {
                return _login;
            }
            set {
                if ((_login != value)) {
                    _login = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("password", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Password {
            get {
                return _password;
            }
            set {
                if ((_password != value)) {
                    _password = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [global::Newtonsoft.Json.JsonPropertyAttribute("admin", Required=global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling=global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? Admin {
            get {
                return _admin;
            }
            set {
                // The lifted comparison treats null as distinct from false, so moving from null to
                // false still raises a change.
                if ((_admin != value)) {
                    _admin = value;
                    RaisePropertyChanged();
                }
            }
        }

        [global::Newtonsoft.Json.JsonPropertyAttribute("mac", Required = global::Newtonsoft.Json.Required.DisallowNull, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Mac {
            get {
                return _mac;
            }
            set {
                if ((_mac != value)) {
                    _mac = value;
                    RaisePropertyChanged();
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// CallerMemberName supplies the calling property's C# name, for example FirstName rather
        /// than the JSON key firstName, so listeners see the member name.
        /// </summary>
        protected virtual void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null dereference.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
    
}

#pragma warning restore
