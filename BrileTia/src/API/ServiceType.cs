using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;

namespace API
{
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
	public class ServiceType : System.ComponentModel.INotifyPropertyChanged
	{
		private string _id;
		private string _icon;
		private int? _price;
		private string _description;
		private string _description1;
		private bool? _disabled;
		private List<string> _fileTypes;

		[JsonProperty("id", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Id
		{
			get { return _id; }
			set 
			{ 
				if (_id != value)
				{
					_id = value;
					RaisePropertyChanged("Id");
				}
			}
		}

		[JsonProperty("icon", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Icon
		{
			get { return _icon; }
			set 
			{ 
				if (_icon != value)
				{
					_icon = value;
					RaisePropertyChanged("Icon");
				}
			}
		}

		[JsonProperty("price", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public int? Price
		{
			get { return _price; }
			set 
			{ 
				if (_price != value)
				{
					_price = value;
					RaisePropertyChanged("Price");
				}
			}
		}

		[JsonProperty("description", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Description
		{
			get { return _description; }
			set 
			{ 
				if (_description != value)
				{
					_description = value;
					RaisePropertyChanged("Description");
				}
			}
		}

		[JsonProperty("description1", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Description1
		{
			get { return _description1; }
			set 
			{ 
				if (_description1 != value)
				{
					_description1 = value;
					RaisePropertyChanged("Description1");
				}
			}
		}

		[JsonProperty("disabled", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool? Disabled
		{
			get { return _disabled; }
			set 
			{ 
				if (_disabled != value)
				{
					_disabled = value;
					RaisePropertyChanged("Disabled");
				}
			}
		}

		[JsonProperty("fileTypes", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public List<string> FileTypes
		{
			get { return _fileTypes; }
			set 
			{ 
				if (_fileTypes != value)
				{
					_fileTypes = value;
					RaisePropertyChanged("FileTypes");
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
