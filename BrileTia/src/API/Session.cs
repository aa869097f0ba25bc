using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace API
{
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
	public class Session : System.ComponentModel.INotifyPropertyChanged
	{
		private string _sessionID;
		private DateTime? _lastActivity;
		private bool? _ok;
		private User _user;
		private InfoMessage _infoMessage;
		private int? _days;
		private string _loginInfo;
		private DefinicjaSterownika _sterownikDefinition;
		private List<LockedProcess> _lockedProcesses;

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
		public User User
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

		[JsonProperty("infoMessage", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public InfoMessage InfoMessage
		{
			get { return _infoMessage; }
			set 
			{ 
				if (_infoMessage != value)
				{
					_infoMessage = value;
					RaisePropertyChanged("InfoMessage");
				}
			}
		}

		[JsonProperty("days", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public int? Days
		{
			get { return _days; }
			set 
			{ 
				if (_days != value)
				{
					_days = value;
					RaisePropertyChanged("Days");
				}
			}
		}

		[JsonProperty("loginInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string LoginInfo
		{
			get { return _loginInfo; }
			set 
			{ 
				if (_loginInfo != value)
				{
					_loginInfo = value;
					RaisePropertyChanged("LoginInfo");
				}
			}
		}

		[JsonProperty("sterownikDefinition", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public DefinicjaSterownika SterownikDefinition
		{
			get { return _sterownikDefinition; }
			set 
			{ 
				if (_sterownikDefinition != value)
				{
					_sterownikDefinition = value;
					RaisePropertyChanged("SterownikDefinition");
				}
			}
		}

		[JsonProperty("lockedProcesses", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public List<LockedProcess> LockedProcesses
		{
			get { return _lockedProcesses; }
			set 
			{ 
				if (_lockedProcesses != value)
				{
					_lockedProcesses = value;
					RaisePropertyChanged("LockedProcesses");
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
