using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;

namespace API
{
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
	public class SterownikMethodRequest : System.ComponentModel.INotifyPropertyChanged
	{
		private string _plikID;
		private string _plik2ID;
		private string _sterownikID;
		private string _method;
		private string _parameter;
		private List<MethodTable> _table;
		private MethodDescription _form;
		private List<RequestedFile> _files;

		[JsonProperty("plikID", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string PlikID
		{
			get { return _plikID; }
			set 
			{ 
				if (_plikID != value)
				{
					_plikID = value;
					RaisePropertyChanged("PlikID");
				}
			}
		}

		[JsonProperty("plik2ID", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Plik2ID
		{
			get { return _plik2ID; }
			set 
			{ 
				if (_plik2ID != value)
				{
					_plik2ID = value;
					RaisePropertyChanged("Plik2ID");
				}
			}
		}

		[JsonProperty("sterownikID", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string SterownikID
		{
			get { return _sterownikID; }
			set 
			{ 
				if (_sterownikID != value)
				{
					_sterownikID = value;
					RaisePropertyChanged("SterownikID");
				}
			}
		}

		[JsonProperty("method", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Method
		{
			get { return _method; }
			set 
			{ 
				if (_method != value)
				{
					_method = value;
					RaisePropertyChanged("Method");
				}
			}
		}

		[JsonProperty("parameter", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public string Parameter
		{
			get { return _parameter; }
			set 
			{ 
				if (_parameter != value)
				{
					_parameter = value;
					RaisePropertyChanged("Parameter");
				}
			}
		}

		[JsonProperty("table", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public List<MethodTable> Table
		{
			get { return _table; }
			set 
			{ 
				if (_table != value)
				{
					_table = value;
					RaisePropertyChanged("Table");
				}
			}
		}

		[JsonProperty("form", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public MethodDescription Form
		{
			get { return _form; }
			set 
			{ 
				if (_form != value)
				{
					_form = value;
					RaisePropertyChanged("Form");
				}
			}
		}

		[JsonProperty("files", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		public List<RequestedFile> Files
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

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
