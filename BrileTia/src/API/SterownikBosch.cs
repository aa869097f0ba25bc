using Newtonsoft.Json;
using System.ComponentModel;

namespace API
{
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
	public class SterownikBosch : System.ComponentModel.INotifyPropertyChanged
	{
		private string _productNumber;
		private string _formula;

		[JsonProperty("productNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		[System.ComponentModel.DataAnnotations.StringLength(50)]
		public string ProductNumber
		{
			get { return _productNumber; }
			set 
			{ 
				if (_productNumber != value)
				{
					_productNumber = value;
					RaisePropertyChanged("ProductNumber");
				}
			}
		}

		[JsonProperty("formula", Required = Newtonsoft.Json.Required.Default, NullValueHandling = NullValueHandling.Ignore)]
		[System.ComponentModel.DataAnnotations.StringLength(50)]
		public string Formula
		{
			get { return _formula; }
			set 
			{ 
				if (_formula != value)
				{
					_formula = value;
					RaisePropertyChanged("Formula");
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
