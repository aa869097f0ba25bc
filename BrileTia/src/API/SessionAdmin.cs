using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace API
{
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
	public class SessionAdmin : System.ComponentModel.INotifyPropertyChanged
	{
		private string _sessionID;
		private DateTime? _lastActivity;
		private bool? _ok;
		private UserAdmin _user;

		[JsonProperty("sessionID", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string SessionID
		{
			get { return _sessionID; }
			set 
			{ 
				if (_sessionID != value)
				{
					_sessionID = value;
					RaisePropertyChanged("SessionID");
				}
			}
		}

		[JsonProperty("lastActivity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public DateTime? LastActivity
		{
			get { return _lastActivity; }
			set 
			{ 
				if (_lastActivity != value)
				{
					_lastActivity = value;
					RaisePropertyChanged("LastActivity");
				}
			}
		}

		[JsonProperty("ok", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool? Ok
		{
			get { return _ok; }
			set 
			{ 
				if (_ok != value)
				{
					_ok = value;
					RaisePropertyChanged("Ok");
				}
			}
		}

		[JsonProperty("user", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public UserAdmin User
		{
			get { return _user; }
			set 
			{ 
				if (_user != value)
				{
					_user = value;
					RaisePropertyChanged("User");
				}
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
