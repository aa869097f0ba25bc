// Stands in for the maker's server: its data (read from seed.json) and its in-memory state (sessions, tokens, requests).
using API;
using Newtonsoft.Json;

namespace ServerStub
{
    public class SeedUser
    {
        public string Login, Name, Email, Password, Mac;   // Password: lowercase hex MD5 of the ASCII password, as the program sends it
        public DateTime? LicenceUntil;
        public bool Demo;
        public int Tokens;
        public List<string> Brands, Licences;               // null: every brand / no licence
    }

    public class SeedSurvey
    {
        public int Id;
        public List<string> HeaderText, FooterText;
        public List<SurveyQuestion> Questions;
    }

    public class SeedFile { public string Id, Path; public int Price; }
    public class Field { public string Name, Kind; public int Offset, Length, File; }
    public class SeedFirmware { public string Latest; public int SizeKB; }

    public class Seed
    {
        public List<SeedUser> Users;
        public InfoMessage InfoMessage;
        public List<string> LockedProcesses;
        public SeedSurvey Survey;
        public List<ServiceType> ServiceTypes;
        public List<ServiceRequest> ServiceRequests;
        public List<SeedFile> Files;
        public List<SterownikBosch> Bosch;
        public List<TypSterownika> ControllerTypes;
        public Dictionary<string, List<Field>> Layouts;
        public List<ICar> Cars;
        public Dictionary<string, Dictionary<string, Dictionary<string, MenuItem>>> ProtocolMenu;
        public Dictionary<string, ECU> Ecus;
        public Dictionary<string, Command> Commands;
        public Dictionary<string, EcuNew> EcuNew;
        public Dictionary<string, CommandNew> CommandsNew;
        public Dictionary<string, string> MenuFiles;
        public Dictionary<string, string> Wmi;
        public SeedFirmware Firmware;
    }

    /// <summary>An error the server answers with a status code and a plain-text message.</summary>
    public class Fail : Exception
    {
        public int Status { get; }
        public Fail(int status, string message) : base(message) { Status = status; }
    }

    public class Store
    {
        public readonly Seed Seed;
        public readonly object Lock = new();
        readonly Dictionary<string, (SeedUser User, DateTime Last)> _sessions = new();
        readonly TimeSpan _sessionTime;
        public readonly HashSet<string> SurveyDone = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(string Login, SurveyUserResponse Response)> SurveyAnswers = new();
        public readonly HashSet<(string Login, string FileId)> Purchases = new();
        public readonly Dictionary<string, (Koparka.KoparkaRequest Request, DateTime Started)> VinJobs = new(StringComparer.OrdinalIgnoreCase);
        public int NextId = 1;

        public Store(string seedPath, int sessionMinutes)
        {
            Seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedPath));
            _sessionTime = TimeSpan.FromMinutes(sessionMinutes);
            Seed.ServiceRequests ??= new();
            foreach (var r in Seed.ServiceRequests)
            {
                r.Comments ??= new();
                r.Files ??= new();
                NextId = Math.Max(NextId, Math.Max(r.Id ?? 0, r.Files.Select(f => f.Id ?? 0).DefaultIfEmpty().Max()) + 1);
            }
        }

        public SeedUser FindUser(string login) => Seed.Users.FirstOrDefault(u => string.Equals(u.Login, login?.Trim(), StringComparison.OrdinalIgnoreCase));

        public static int? DaysLeft(SeedUser u) => u.LicenceUntil == null ? null : (int)Math.Ceiling((u.LicenceUntil.Value - DateTime.Now).TotalDays);

        public Session Login(Users body)
        {
            var u = FindUser(body?.Login);
            if (u == null || !string.Equals(u.Password, body.Password, StringComparison.OrdinalIgnoreCase))
                return new Session { Ok = false, LoginInfo = "Wrong login or password." };
            if (u.LicenceUntil != null && u.LicenceUntil < DateTime.Now)
                return new Session { Ok = false, LoginInfo = $"{(u.Demo ? "The trial" : "Your licence")} ended on {u.LicenceUntil:yyyy-MM-dd}. Please contact your dealer." };
            lock (Lock)
            {
                if (string.IsNullOrEmpty(u.Mac)) u.Mac = body.Mac;   // the account binds to the first device it logs in from
                else if (!string.Equals(u.Mac, body.Mac, StringComparison.OrdinalIgnoreCase))
                    return new Session { Ok = false, LoginInfo = "This account is bound to another device." };
                var sid = Guid.NewGuid().ToString("N");
                _sessions[sid] = (u, DateTime.Now);
                return MakeSession(sid, u);
            }
        }

        public Session MakeSession(string sid, SeedUser u) => new Session
        {
            Ok = true,
            SessionID = sid,
            LastActivity = DateTime.Now,
            Days = DaysLeft(u),
            LoginInfo = "Logged in as " + u.Login,
            InfoMessage = Seed.InfoMessage ?? new InfoMessage { Show = false },
            LockedProcesses = (Seed.LockedProcesses ?? new()).Select(p => new LockedProcess { ProcessName = p }).ToList(),
            User = new User { Name = u.Name, Login = u.Login, Email = u.Email, BrileTiaDate = u.LicenceUntil, PozostalychDniLicencji = DaysLeft(u), Demo = u.Demo },
        };

        /// <summary>The user of a live session (its activity time is refreshed), or a 401 failure.</summary>
        public SeedUser Authorize(string sid)
        {
            lock (Lock)
            {
                if (sid == null || !_sessions.TryGetValue(sid, out var s) || DateTime.Now - s.Last > _sessionTime)
                {
                    if (sid != null) _sessions.Remove(sid);
                    throw new Fail(401, "Unknown or expired session, please log in again.");
                }
                _sessions[sid] = (s.User, DateTime.Now);
                return s.User;
            }
        }

        /// <summary>Takes tokens from the user; false (and nothing taken) when the balance is too low.</summary>
        public bool Charge(SeedUser u, int price)
        {
            lock (Lock)
            {
                if (u.Tokens < price) return false;
                u.Tokens -= price;
                return true;
            }
        }

        /// <summary>A deep copy, so answers never expose or share the stored objects.</summary>
        public static T Copy<T>(T o) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o));
    }
}
