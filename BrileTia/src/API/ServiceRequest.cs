using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace API
{
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
	public class ServiceRequest : System.ComponentModel.INotifyPropertyChanged
	{
		private int? _id;
		private DateTime? _creationDate;
		private string _user;
		private string _status;
		private string _type;
		private ServiceType _type1;
		private string _vehicleManufacturer;
		private string _model;
		private int? _year;
		private string _microcontroller;
		private string _systemName;
		private string _partNumber;
		private string _crachStatusMillage;
		private string _additinalInfo;
		private string _vin;
		private string _email;
		private string _ecuProducer;
		private string _ecuType;
		private string _softNumber;
		private string _readOutBy;
		private string _engine;
		private string _transmition;
		private bool? _original;
		private bool? _edited;
		private int? _price;
		private string _administrator;
		private List<ServiceFile> _files;
		private List<ServiceComment> _comments;

		[JsonProperty("id", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public int? Id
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

		[JsonProperty("creationDate", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public DateTime? CreationDate
		{
			get { return _creationDate; }
			set 
			{ 
				if (_creationDate != value)
				{
					_creationDate = value;
					RaisePropertyChanged("CreationDate");
				}
			}
		}

		[JsonProperty("user", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string User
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

		[JsonProperty("status", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Status
		{
			get { return _status; }
			set 
			{ 
				if (_status != value)
				{
					_status = value;
					RaisePropertyChanged("Status");
				}
			}
		}

		[JsonProperty("type", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Type
		{
			get { return _type; }
			set 
			{ 
				if (_type != value)
				{
					_type = value;
					RaisePropertyChanged("Type");
				}
			}
		}

		[JsonProperty("type1", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public ServiceType Type1
		{
			get { return _type1; }
			set 
			{ 
				if (_type1 != value)
				{
					_type1 = value;
					RaisePropertyChanged("Type1");
				}
			}
		}

		[JsonProperty("vehicleManufacturer", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string VehicleManufacturer
		{
			get { return _vehicleManufacturer; }
			set 
			{ 
				if (_vehicleManufacturer != value)
				{
					_vehicleManufacturer = value;
					RaisePropertyChanged("VehicleManufacturer");
				}
			}
		}

		[JsonProperty("model", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Model
		{
			get { return _model; }
			set 
			{ 
				if (_model != value)
				{
					_model = value;
					RaisePropertyChanged("Model");
				}
			}
		}

		[JsonProperty("year", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public int? Year
		{
			get { return _year; }
			set 
			{ 
				if (_year != value)
				{
					_year = value;
					RaisePropertyChanged("Year");
				}
			}
		}

		[JsonProperty("microcontroller", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Microcontroller
		{
			get { return _microcontroller; }
			set 
			{ 
				if (_microcontroller != value)
				{
					_microcontroller = value;
					RaisePropertyChanged("Microcontroller");
				}
			}
		}

		[JsonProperty("systemName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string SystemName
		{
			get { return _systemName; }
			set 
			{ 
				if (_systemName != value)
				{
					_systemName = value;
					RaisePropertyChanged("SystemName");
				}
			}
		}

		[JsonProperty("partNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string PartNumber
		{
			get { return _partNumber; }
			set 
			{ 
				if (_partNumber != value)
				{
					_partNumber = value;
					RaisePropertyChanged("PartNumber");
				}
			}
		}

		[JsonProperty("crachStatusMillage", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string CrachStatusMillage
		{
			get { return _crachStatusMillage; }
			set 
			{ 
				if (_crachStatusMillage != value)
				{
					_crachStatusMillage = value;
					RaisePropertyChanged("CrachStatusMillage");
				}
			}
		}

		[JsonProperty("additinalInfo", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string AdditinalInfo
		{
			get { return _additinalInfo; }
			set 
			{ 
				if (_additinalInfo != value)
				{
					_additinalInfo = value;
					RaisePropertyChanged("AdditinalInfo");
				}
			}
		}

		[JsonProperty("vin", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Vin
		{
			get { return _vin; }
			set 
			{ 
				if (_vin != value)
				{
					_vin = value;
					RaisePropertyChanged("Vin");
				}
			}
		}

		[JsonProperty("email", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Email
		{
			get { return _email; }
			set 
			{ 
				if (_email != value)
				{
					_email = value;
					RaisePropertyChanged("Email");
				}
			}
		}

		[JsonProperty("ecuProducer", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string EcuProducer
		{
			get { return _ecuProducer; }
			set 
			{ 
				if (_ecuProducer != value)
				{
					_ecuProducer = value;
					RaisePropertyChanged("EcuProducer");
				}
			}
		}

		[JsonProperty("ecuType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string EcuType
		{
			get { return _ecuType; }
			set 
			{ 
				if (_ecuType != value)
				{
					_ecuType = value;
					RaisePropertyChanged("EcuType");
				}
			}
		}

		[JsonProperty("softNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string SoftNumber
		{
			get { return _softNumber; }
			set 
			{ 
				if (_softNumber != value)
				{
					_softNumber = value;
					RaisePropertyChanged("SoftNumber");
				}
			}
		}

		[JsonProperty("readOutBy", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string ReadOutBy
		{
			get { return _readOutBy; }
			set 
			{ 
				if (_readOutBy != value)
				{
					_readOutBy = value;
					RaisePropertyChanged("ReadOutBy");
				}
			}
		}

		[JsonProperty("engine", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Engine
		{
			get { return _engine; }
			set 
			{ 
				if (_engine != value)
				{
					_engine = value;
					RaisePropertyChanged("Engine");
				}
			}
		}

		[JsonProperty("transmition", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Transmition
		{
			get { return _transmition; }
			set 
			{ 
				if (_transmition != value)
				{
					_transmition = value;
					RaisePropertyChanged("Transmition");
				}
			}
		}

		[JsonProperty("original", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool? Original
		{
			get { return _original; }
			set 
			{ 
				if (_original != value)
				{
					_original = value;
					RaisePropertyChanged("Original");
				}
			}
		}

		[JsonProperty("edited", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public bool? Edited
		{
			get { return _edited; }
			set 
			{ 
				if (_edited != value)
				{
					_edited = value;
					RaisePropertyChanged("Edited");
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

		[JsonProperty("administrator", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Administrator
		{
			get { return _administrator; }
			set 
			{ 
				if (_administrator != value)
				{
					_administrator = value;
					RaisePropertyChanged("Administrator");
				}
			}
		}

		[JsonProperty("files", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public List<ServiceFile> Files
		{
			get { return _files; }
			set 
			{ 
				if (_files != value)
				{
					_files = value;
					RaisePropertyChanged("Files");
				}
			}
		}

		[JsonProperty("comments", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public List<ServiceComment> Comments
		{
			get { return _comments; }
			set 
			{ 
				if (_comments != value)
				{
					_comments = value;
					RaisePropertyChanged("Comments");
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
