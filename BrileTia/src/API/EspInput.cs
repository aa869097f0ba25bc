using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace API
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v12.0.0.0)")]
    public class EspInput : System.ComponentModel.INotifyPropertyChanged
    {
        private string _vin;
        private string _partno;
        private string _steeringSide;
        private string _steeringAssist;
        private string _transmission;
        private string _parkAssist;
        private string _hillHold;
        private string _frontAssist;
        private string _sideAssist;
        private string _lineAssist;
        private string _startstop;
        private string _brakesize;
        private string _absSensorType;
        private string _enginecode;
        private string _engineType;
        private string _trailer;
        private string _ecotechnology;
        private string _activeCruiseControl;
        private string _electronicParkingBrake;
        private string _tirePressureControl;
        private string _typeOfDrive;
        private string _blindSpotAssist;
        private string _year;
        private string _xds;
        private string _suspension;
        private string _mUUID;
        private string _espDatabaseVersion;
        private string _token;
        private string _absSensorFrontLeft;
        private string _absSensorFrontRight;
        private string _absSensorRearLeft;
        private string _absSensorRearRight;
        private string _powerCombination;
        private string _carClasse;
        private string _driveAssist;
        private string _powerClassMqb;
        private string _locationType;
        private string _parkingBrake;
        private string _steeringAxles;
        private string _brakeBooster;
        private string _carVariant;
        private string _crashShutOff;
        private string __6C0_Bremsesysteme;
        private string __6C0_Start_Stopp_Rekuperation;
        private string __6C0_Bremsenausfuehrung_vorn;
        private string __6C0_Bremsenausfuehrung_hinten;
        private string __6C0_Reifendruckkontrolle;
        private string __6C0_Daempfung_vorn_Daempfung_hinten_Charisma_Schlechtwege_Sportausfuehrung;
        private string __6C0_Anfahrhilfe;
        private string __6C0_Motoren_Differentialsperre;
        private string __6C0_Motoren;
        private string __6C0_Motoren_Einbau_Differenzierung_Fahrzeugteile;
        private string __6C0_Lenkungsanordnung_Motoren;
        private string __6C0_Lenkung;
        private string __6C0_Anhaltewegverkürzung_Geschwindigkeitsregelanlage;
        private string __6C0_Ausstattungstufen;
        private string _e1E2_Steering_Wheel_Side;
        private string _e1E2_Engine_Code;
        private string _e1E2_Battery_Capacity;
        private string _e1E2_Type_of_Drive;
        private string _f2_rearAxleSteering;
        private string _f2_Engine_Type;
        private string _f2_Type_of_Drive;

        [Newtonsoft.Json.JsonPropertyAttribute("vin", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Vin
        {
            get
            {
                return _vin;
            }

            set
            {
                if (_vin != value)
                {
                    _vin = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("partno", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Partno
        {
            get
            {
                return _partno;
            }

            set
            {
                if (_partno != value)
                {
                    _partno = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("steeringSide", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SteeringSide
        {
            get
            {
                return _steeringSide;
            }

            set
            {
                if (_steeringSide != value)
                {
                    _steeringSide = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("steeringAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SteeringAssist
        {
            get
            {
                return _steeringAssist;
            }

            set
            {
                if (_steeringAssist != value)
                {
                    _steeringAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("transmission", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Transmission
        {
            get
            {
                return _transmission;
            }

            set
            {
                if (_transmission != value)
                {
                    _transmission = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("parkAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ParkAssist
        {
            get
            {
                return _parkAssist;
            }

            set
            {
                if (_parkAssist != value)
                {
                    _parkAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("hillHold", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string HillHold
        {
            get
            {
                return _hillHold;
            }

            set
            {
                if (_hillHold != value)
                {
                    _hillHold = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("frontAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string FrontAssist
        {
            get
            {
                return _frontAssist;
            }

            set
            {
                if (_frontAssist != value)
                {
                    _frontAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("sideAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SideAssist
        {
            get
            {
                return _sideAssist;
            }

            set
            {
                if (_sideAssist != value)
                {
                    _sideAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("lineAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LineAssist
        {
            get
            {
                return _lineAssist;
            }

            set
            {
                if (_lineAssist != value)
                {
                    _lineAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("startstop", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Startstop
        {
            get
            {
                return _startstop;
            }

            set
            {
                if (_startstop != value)
                {
                    _startstop = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("brakesize", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Brakesize
        {
            get
            {
                return _brakesize;
            }

            set
            {
                if (_brakesize != value)
                {
                    _brakesize = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("absSensorType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AbsSensorType
        {
            get
            {
                return _absSensorType;
            }

            set
            {
                if (_absSensorType != value)
                {
                    _absSensorType = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("enginecode", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Enginecode
        {
            get
            {
                return _enginecode;
            }

            set
            {
                if (_enginecode != value)
                {
                    _enginecode = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("engineType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string EngineType
        {
            get
            {
                return _engineType;
            }

            set
            {
                if (_engineType != value)
                {
                    _engineType = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("trailer", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Trailer
        {
            get
            {
                return _trailer;
            }

            set
            {
                if (_trailer != value)
                {
                    _trailer = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("ecotechnology", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Ecotechnology
        {
            get
            {
                return _ecotechnology;
            }

            set
            {
                if (_ecotechnology != value)
                {
                    _ecotechnology = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("activeCruiseControl", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ActiveCruiseControl
        {
            get
            {
                return _activeCruiseControl;
            }

            set
            {
                if (_activeCruiseControl != value)
                {
                    _activeCruiseControl = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("electronicParkingBrake", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ElectronicParkingBrake
        {
            get
            {
                return _electronicParkingBrake;
            }

            set
            {
                if (_electronicParkingBrake != value)
                {
                    _electronicParkingBrake = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("tirePressureControl", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string TirePressureControl
        {
            get
            {
                return _tirePressureControl;
            }

            set
            {
                if (_tirePressureControl != value)
                {
                    _tirePressureControl = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("typeOfDrive", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string TypeOfDrive
        {
            get
            {
                return _typeOfDrive;
            }

            set
            {
                if (_typeOfDrive != value)
                {
                    _typeOfDrive = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("blindSpotAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BlindSpotAssist
        {
            get
            {
                return _blindSpotAssist;
            }

            set
            {
                if (_blindSpotAssist != value)
                {
                    _blindSpotAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("year", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Year
        {
            get
            {
                return _year;
            }

            set
            {
                if (_year != value)
                {
                    _year = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("xds", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Xds
        {
            get
            {
                return _xds;
            }

            set
            {
                if (_xds != value)
                {
                    _xds = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("suspension", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Suspension
        {
            get
            {
                return _suspension;
            }

            set
            {
                if (_suspension != value)
                {
                    _suspension = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("mUUID", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MUUID
        {
            get
            {
                return _mUUID;
            }

            set
            {
                if (_mUUID != value)
                {
                    _mUUID = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("espDatabaseVersion", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string EspDatabaseVersion
        {
            get
            {
                return _espDatabaseVersion;
            }

            set
            {
                if (_espDatabaseVersion != value)
                {
                    _espDatabaseVersion = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("token", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Token
        {
            get
            {
                return _token;
            }

            set
            {
                if (_token != value)
                {
                    _token = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("absSensorFrontLeft", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AbsSensorFrontLeft
        {
            get
            {
                return _absSensorFrontLeft;
            }

            set
            {
                if (_absSensorFrontLeft != value)
                {
                    _absSensorFrontLeft = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("absSensorFrontRight", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AbsSensorFrontRight
        {
            get
            {
                return _absSensorFrontRight;
            }

            set
            {
                if (_absSensorFrontRight != value)
                {
                    _absSensorFrontRight = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("absSensorRearLeft", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AbsSensorRearLeft
        {
            get
            {
                return _absSensorRearLeft;
            }

            set
            {
                if (_absSensorRearLeft != value)
                {
                    _absSensorRearLeft = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("absSensorRearRight", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AbsSensorRearRight
        {
            get
            {
                return _absSensorRearRight;
            }

            set
            {
                if (_absSensorRearRight != value)
                {
                    _absSensorRearRight = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("powerCombination", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PowerCombination
        {
            get
            {
                return _powerCombination;
            }

            set
            {
                if (_powerCombination != value)
                {
                    _powerCombination = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("carClasse", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string CarClasse
        {
            get
            {
                return _carClasse;
            }

            set
            {
                if (_carClasse != value)
                {
                    _carClasse = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("driveAssist", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string DriveAssist
        {
            get
            {
                return _driveAssist;
            }

            set
            {
                if (_driveAssist != value)
                {
                    _driveAssist = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("powerClassMqb", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PowerClassMqb
        {
            get
            {
                return _powerClassMqb;
            }

            set
            {
                if (_powerClassMqb != value)
                {
                    _powerClassMqb = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("locationType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LocationType
        {
            get
            {
                return _locationType;
            }

            set
            {
                if (_locationType != value)
                {
                    _locationType = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("parkingBrake", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ParkingBrake
        {
            get
            {
                return _parkingBrake;
            }

            set
            {
                if (_parkingBrake != value)
                {
                    _parkingBrake = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("steeringAxles", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SteeringAxles
        {
            get
            {
                return _steeringAxles;
            }

            set
            {
                if (_steeringAxles != value)
                {
                    _steeringAxles = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("brakeBooster", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BrakeBooster
        {
            get
            {
                return _brakeBooster;
            }

            set
            {
                if (_brakeBooster != value)
                {
                    _brakeBooster = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("carVariant", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string CarVariant
        {
            get
            {
                return _carVariant;
            }

            set
            {
                if (_carVariant != value)
                {
                    _carVariant = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("crashShutOff", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string CrashShutOff
        {
            get
            {
                return _crashShutOff;
            }

            set
            {
                if (_crashShutOff != value)
                {
                    _crashShutOff = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Bremsesysteme", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Bremsesysteme
        {
            get
            {
                return __6C0_Bremsesysteme;
            }

            set
            {
                if (__6C0_Bremsesysteme != value)
                {
                    __6C0_Bremsesysteme = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Start_Stopp_Rekuperation", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Start_Stopp_Rekuperation
        {
            get
            {
                return __6C0_Start_Stopp_Rekuperation;
            }

            set
            {
                if (__6C0_Start_Stopp_Rekuperation != value)
                {
                    __6C0_Start_Stopp_Rekuperation = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Bremsenausfuehrung_vorn", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Bremsenausfuehrung_vorn
        {
            get
            {
                return __6C0_Bremsenausfuehrung_vorn;
            }

            set
            {
                if (__6C0_Bremsenausfuehrung_vorn != value)
                {
                    __6C0_Bremsenausfuehrung_vorn = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Bremsenausfuehrung_hinten", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Bremsenausfuehrung_hinten
        {
            get
            {
                return __6C0_Bremsenausfuehrung_hinten;
            }

            set
            {
                if (__6C0_Bremsenausfuehrung_hinten != value)
                {
                    __6C0_Bremsenausfuehrung_hinten = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Reifendruckkontrolle", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Reifendruckkontrolle
        {
            get
            {
                return __6C0_Reifendruckkontrolle;
            }

            set
            {
                if (__6C0_Reifendruckkontrolle != value)
                {
                    __6C0_Reifendruckkontrolle = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Daempfung_vorn_Daempfung_hinten_Charisma_Schlechtwege_Sportausfuehrung", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Daempfung_vorn_Daempfung_hinten_Charisma_Schlechtwege_Sportausfuehrung
        {
            get
            {
                return __6C0_Daempfung_vorn_Daempfung_hinten_Charisma_Schlechtwege_Sportausfuehrung;
            }

            set
            {
                if (__6C0_Daempfung_vorn_Daempfung_hinten_Charisma_Schlechtwege_Sportausfuehrung != value)
                {
                    __6C0_Daempfung_vorn_Daempfung_hinten_Charisma_Schlechtwege_Sportausfuehrung = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Anfahrhilfe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Anfahrhilfe
        {
            get
            {
                return __6C0_Anfahrhilfe;
            }

            set
            {
                if (__6C0_Anfahrhilfe != value)
                {
                    __6C0_Anfahrhilfe = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Motoren_Differentialsperre", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Motoren_Differentialsperre
        {
            get
            {
                return __6C0_Motoren_Differentialsperre;
            }

            set
            {
                if (__6C0_Motoren_Differentialsperre != value)
                {
                    __6C0_Motoren_Differentialsperre = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Motoren", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Motoren
        {
            get
            {
                return __6C0_Motoren;
            }

            set
            {
                if (__6C0_Motoren != value)
                {
                    __6C0_Motoren = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Motoren_Einbau_Differenzierung_Fahrzeugteile", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Motoren_Einbau_Differenzierung_Fahrzeugteile
        {
            get
            {
                return __6C0_Motoren_Einbau_Differenzierung_Fahrzeugteile;
            }

            set
            {
                if (__6C0_Motoren_Einbau_Differenzierung_Fahrzeugteile != value)
                {
                    __6C0_Motoren_Einbau_Differenzierung_Fahrzeugteile = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Lenkungsanordnung_Motoren", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Lenkungsanordnung_Motoren
        {
            get
            {
                return __6C0_Lenkungsanordnung_Motoren;
            }

            set
            {
                if (__6C0_Lenkungsanordnung_Motoren != value)
                {
                    __6C0_Lenkungsanordnung_Motoren = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Lenkung", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Lenkung
        {
            get
            {
                return __6C0_Lenkung;
            }

            set
            {
                if (__6C0_Lenkung != value)
                {
                    __6C0_Lenkung = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Anhaltewegverkürzung_Geschwindigkeitsregelanlage", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Anhaltewegverkürzung_Geschwindigkeitsregelanlage
        {
            get
            {
                return __6C0_Anhaltewegverkürzung_Geschwindigkeitsregelanlage;
            }

            set
            {
                if (__6C0_Anhaltewegverkürzung_Geschwindigkeitsregelanlage != value)
                {
                    __6C0_Anhaltewegverkürzung_Geschwindigkeitsregelanlage = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("_6C0_Ausstattungstufen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _6C0_Ausstattungstufen
        {
            get
            {
                return __6C0_Ausstattungstufen;
            }

            set
            {
                if (__6C0_Ausstattungstufen != value)
                {
                    __6C0_Ausstattungstufen = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("e1E2_Steering_Wheel_Side", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string E1E2_Steering_Wheel_Side
        {
            get
            {
                return _e1E2_Steering_Wheel_Side;
            }

            set
            {
                if (_e1E2_Steering_Wheel_Side != value)
                {
                    _e1E2_Steering_Wheel_Side = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("e1E2_Engine_Code", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string E1E2_Engine_Code
        {
            get
            {
                return _e1E2_Engine_Code;
            }

            set
            {
                if (_e1E2_Engine_Code != value)
                {
                    _e1E2_Engine_Code = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("e1E2_Battery_Capacity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string E1E2_Battery_Capacity
        {
            get
            {
                return _e1E2_Battery_Capacity;
            }

            set
            {
                if (_e1E2_Battery_Capacity != value)
                {
                    _e1E2_Battery_Capacity = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("e1E2_Type_of_Drive", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string E1E2_Type_of_Drive
        {
            get
            {
                return _e1E2_Type_of_Drive;
            }

            set
            {
                if (_e1E2_Type_of_Drive != value)
                {
                    _e1E2_Type_of_Drive = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("f2_rearAxleSteering", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string F2_rearAxleSteering
        {
            get
            {
                return _f2_rearAxleSteering;
            }

            set
            {
                if (_f2_rearAxleSteering != value)
                {
                    _f2_rearAxleSteering = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("f2_Engine_Type", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string F2_Engine_Type
        {
            get
            {
                return _f2_Engine_Type;
            }

            set
            {
                if (_f2_Engine_Type != value)
                {
                    _f2_Engine_Type = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonPropertyAttribute("f2_Type_of_Drive", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string F2_Type_of_Drive
        {
            get
            {
                return _f2_Type_of_Drive;
            }

            set
            {
                if (_f2_Type_of_Drive != value)
                {
                    _f2_Type_of_Drive = value;
                    RaisePropertyChanged();
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
