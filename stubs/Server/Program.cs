// Stands in for the maker's server: the routes API.Client, Koparka.Client, N.BrileTiaBox, N.C and the pages call.
using API;
using Newtonsoft.Json;
using ServerStub;
using System.Text;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
// its own settings file, so that it can sit beside the program (whose settings are appsettings.json) in one folder
var ownSettings = new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource { Path = Path.Combine(AppContext.BaseDirectory, "serversettings.json"), Optional = true };
ownSettings.ResolveFileProvider();
builder.Configuration.Sources.Insert(0, ownSettings);   // below appsettings.json and the command line
var app = builder.Build();
var store = new Store(Path.Combine(AppContext.BaseDirectory, app.Configuration["Seed"] ?? "seed.json"), app.Configuration.GetValue("SessionMinutes", 30));
var seed = store.Seed;

static IResult Json(object o) => o == null ? Results.NoContent() : Results.Content(JsonConvert.SerializeObject(o), "application/json");
static async Task<T> Body<T>(HttpRequest r) => JsonConvert.DeserializeObject<T>(await new StreamReader(r.Body).ReadToEndAsync());
static async Task<IResult> Guard(Func<Task<IResult>> f)
{
    try { return await f(); }
    catch (Fail e) { return Results.Text(e.Message, statusCode: e.Status); }
    catch (Exception e) { return Results.Text(e.ToString(), statusCode: 500); }
}
// a route that needs a live session (query sessionID); fn gets the request and the user, and returns the object to send as JSON
void Api(string method, string route, Func<HttpRequest, SeedUser, Task<object>> fn) =>
    app.MapMethods(route, new[] { method }, (HttpRequest r) => Guard(async () => Json(await fn(r, store.Authorize(r.Query["sessionID"])))));
string Q(HttpRequest r, string name) => r.Query[name].ToString();
List<ICar> CarsOf(SeedUser u) => seed.Cars.Where(c => u.Brands == null || u.Brands.Contains(c.Brand, StringComparer.OrdinalIgnoreCase)).ToList();
ServiceRequest Own(SeedUser u, string id) => seed.ServiceRequests.FirstOrDefault(x => x.Id.ToString() == id && x.User == u.Login) ?? throw new Fail(404, "No service request " + id);
ServiceRequest Out(ServiceRequest r) { var c = Store.Copy(r); c.Files.ForEach(f => f.Content = null); return c; }   // file contents go only through downloadFile

// ---------- login, session, survey, account ----------
app.MapPost("api/login", (HttpRequest r) => Guard(async () => Json(store.Login(await Body<Users>(r)))));
Api("GET", "api/session", async (r, u) => store.MakeSession(Q(r, "sessionID"), u));
Api("GET", "api/surveys/forUser", async (r, u) =>
{
    lock (store.Lock) if (store.SurveyDone.Contains(u.Login) || seed.Survey == null) return new SurveyForUser();
    var lang = Q(r, "language");
    return new SurveyForUser
    {
        Survey = new Survey { Id = seed.Survey.Id, HeaderText = seed.Survey.HeaderText, FooterText = seed.Survey.FooterText },
        Questions = seed.Survey.Questions.Where(q => q.Language == lang).ToList(),
    };
});
Api("POST", "api/surveys/submit", async (r, u) =>
{
    var resp = await Body<SurveyUserResponse>(r);
    if (resp?.SurveyId != seed.Survey?.Id) throw new Fail(400, "Unknown survey.");
    var answered = (resp.Answers ?? new()).Where(a => !string.IsNullOrWhiteSpace(a.Answer)).Select(a => a.SurveyQuestionId).ToHashSet();
    if (!seed.Survey.Questions.GroupBy(q => q.Language).Any(g => g.All(q => answered.Contains(q.Id))))
        throw new Fail(400, "Please answer every question of the survey.");
    lock (store.Lock) { store.SurveyAnswers.Add((u.Login, resp)); store.SurveyDone.Add(u.Login); }
    return null;
});
Api("POST", "api/user/changeEmail", async (r, u) =>
{
    var email = (await Body<ChangeEmailRequest>(r))?.Email?.Trim();
    if (u.Demo) return new UserChangeResponse { Ok = false, Message = "Demo account can not be changed." };
    if (!System.Net.Mail.MailAddress.TryCreate(email, out var a) || a.Address != email) return new UserChangeResponse { Ok = false, Message = "This e-mail address is not valid." };
    if (seed.Users.Any(x => x != u && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))) return new UserChangeResponse { Ok = false, Message = "This e-mail address is used by another account." };
    lock (store.Lock) u.Email = email;
    return new UserChangeResponse { Ok = true, Message = "E-mail changed." };
});
Api("POST", "api/user/changePassword", async (r, u) =>
{
    var pass = (await Body<ChangePasswordRequest>(r))?.Password ?? "";
    if (u.Demo) return new UserChangeResponse { Ok = false, Message = "Demo account can not be changed." };
    if (pass.Length < 6 || !pass.Any(char.IsDigit) || !pass.Any(char.IsLetter)) return new UserChangeResponse { Ok = false, Message = "The password needs at least 6 characters, with letters and digits." };
    lock (store.Lock) u.Password = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.ASCII.GetBytes(pass))).ToLowerInvariant();
    return new UserChangeResponse { Ok = true, Message = "Password changed." };
});

// ---------- server file database ----------
Api("POST", "api/pliki/search", async (r, u) => Work.Search(store, (await Body<FolderRequest>(r))?.Path, u.Tokens));
Api("POST", "api/pliki/folder", async (r, u) => Work.ListFolder(store, (await Body<FolderRequest>(r))?.Path, u.Tokens));
Api("POST", "api/pliki/file", async (r, u) => Work.Buy(store, u, await Body<FileRequst>(r)));

// ---------- calculators ----------
static string Digits(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray());
Api("GET", "api/sterownik/bosh", async (r, u) => seed.Bosch.FirstOrDefault(b => string.Equals(Digits(b.ProductNumber), Digits(Q(r, "productNumber")), StringComparison.OrdinalIgnoreCase)));
Api("GET", "api/sterownik/boshByFormula", async (r, u) => seed.Bosch.Where(b => string.Equals(b.Formula, Q(r, "formula"), StringComparison.OrdinalIgnoreCase)).ToList());
Api("GET", "api/sterownikitypyfull", async (r, u) => seed.ControllerTypes);
Api("POST", "api/sterownik/read", async (r, u) => Work.ReadController(store, u, await Body<SterownikMethodRequest>(r)));

// ---------- service requests ----------
Api("GET", "api/services", async (r, u) => seed.ServiceRequests.Where(x => x.User == u.Login).OrderByDescending(x => x.CreationDate).Select(Out).ToList());
Api("GET", "api/service/types", async (r, u) => seed.ServiceTypes);
Api("POST", "api/service/upload", async (r, u) =>
{
    var req = await Body<ServiceRequest>(r) ?? throw new Fail(400, "No request.");
    var type = seed.ServiceTypes.FirstOrDefault(t => t.Id == req.Type) ?? throw new Fail(400, "Unknown service type " + req.Type);
    if (type.Disabled == true) throw new Fail(400, $"Service {type.Id} is not available now.");
    if (req.Files == null || req.Files.Count == 0) throw new Fail(400, "A request needs at least one file.");
    foreach (var f in req.Files) Convert.FromBase64String(f.Content ?? throw new Fail(400, "Empty file " + f.Name));
    if (u.Demo) throw new Fail(403, "Demo version does not allow to execute this action.");
    if (!store.Charge(u, type.Price ?? 0)) throw new Fail(402, "You have not enough tokens in your account, your request can not be processed");
    lock (store.Lock)
    {
        req.Id = store.NextId++;
        req.User = u.Login; req.Email = u.Email; req.Status = "New"; req.CreationDate = DateTime.Now;
        req.Type1 = type; req.Price = type.Price; req.Comments = new();
        foreach (var f in req.Files) { f.Id = store.NextId++; f.RequestId = req.Id; }
        seed.ServiceRequests.Add(req);
    }
    return Out(req);
});
Api("GET", "api/service", async (r, u) =>
{
    var req = Own(u, Q(r, "id"));
    lock (store.Lock)   // the user has now seen the other side's comments
        foreach (var c in req.Comments.Where(c => c.User != u.Login && c.Seen != true)) { c.Seen = true; c.SeenDate = DateTime.Now; }
    return Out(req);
});
Api("POST", "api/service/uploadfile", async (r, u) =>
{
    var req = Own(u, Q(r, "id"));
    var f = await Body<ServiceFile>(r) ?? throw new Fail(400, "No file.");
    Convert.FromBase64String(f.Content ?? throw new Fail(400, "Empty file."));
    lock (store.Lock) { f.Id = store.NextId++; f.RequestId = req.Id; req.Files.Add(f); }
    return null;
});
Api("POST", "api/service/comment", async (r, u) =>
{
    var req = Own(u, Q(r, "id"));
    var text = (await Body<string>(r))?.Trim();
    if (string.IsNullOrEmpty(text)) throw new Fail(400, "Empty comment.");
    lock (store.Lock) req.Comments.Add(new ServiceComment { User = u.Login, Text = text, Seen = false, CreationDate = DateTime.Now });
    return Out(req);
});
app.MapGet("api/service/downloadFile", (HttpRequest r) => Guard(async () =>
{
    var req = Own(store.Authorize(Q(r, "sessionID")), Q(r, "requestId"));
    var f = req.Files.FirstOrDefault(x => x.Id.ToString() == Q(r, "id")) ?? throw new Fail(404, "No such file.");
    var name = f.Name.Contains("] ") ? f.Name[(f.Name.IndexOf("] ") + 2)..] : f.Name;
    return Results.File(Convert.FromBase64String(f.Content), "application/octet-stream", name);
}));
app.MapGet("icon/{icon}", (string icon) => Results.Content(Work.Icon(icon), "image/svg+xml"));

// ---------- box menus (vehicle libraries) ----------
Api("GET", "api/brands", async (r, u) => CarsOf(u));
Api("GET", "api/brands/downloadLibrary", async (r, u) =>
{
    var lib = Q(r, "library");
    var cars = CarsOf(u);
    if (!cars.SelectMany(c => c.Commands.Append(c.Connect).Append(c.Disconnect)).Any(c => c?.LibraryName == lib)) throw new Fail(403, "No vehicle of yours uses library " + lib);
    return Work.Library(lib);
});

// ---------- protocol menus of the old serial page and the script ECUs ----------
Dictionary<string, Dictionary<string, MenuItem>> Brand(SeedUser u, string b) =>
    (u.Brands == null || u.Brands.Contains(b, StringComparer.OrdinalIgnoreCase)) && seed.ProtocolMenu.TryGetValue(b ?? "", out var x) ? x : throw new Fail(404, "No brand " + b);
Api("GET", "Protocol/brands", async (r, u) => seed.ProtocolMenu.Keys.Where(b => u.Brands == null || u.Brands.Contains(b, StringComparer.OrdinalIgnoreCase)).ToList());
Api("GET", "Protocol/brandscomponents", async (r, u) => Brand(u, Q(r, "brand")).Keys.ToList());
Api("GET", "Protocol/brandcomponenttypes", async (r, u) => Brand(u, Q(r, "brand")).TryGetValue(Q(r, "component"), out var c) ? c.Keys.ToList() : throw new Fail(404, "No component " + Q(r, "component")));
Api("GET", "Protocol/brandcomponentdefinition", async (r, u) =>
{
    if (!Brand(u, Q(r, "brand")).TryGetValue(Q(r, "component"), out var c) || !c.TryGetValue(Q(r, "type"), out var item)) throw new Fail(404, "No such component type.");
    if (!string.IsNullOrEmpty(item.Licence) && !(u.Licences?.Contains(item.Licence) ?? false)) throw new Fail(403, $"Your licence does not cover {item.Name} (needs {item.Licence}).");
    return item;
});
Api("GET", "Protocol/ecu", async (r, u) => seed.Ecus.TryGetValue(Q(r, "ecu"), out var e) ? e : throw new Fail(404, "No ECU " + Q(r, "ecu")));
Api("GET", "Protocol/command", async (r, u) => seed.Commands.TryGetValue(Q(r, "name"), out var c) ? c : throw new Fail(404, "No command " + Q(r, "name")));
Api("GET", "Protocol/ecunew", async (r, u) =>
{
    if (!seed.EcuNew.TryGetValue(Q(r, "topName") + "|" + Q(r, "id"), out var e)) throw new Fail(404, "No ECU " + Q(r, "topName") + " " + Q(r, "id"));
    var copy = Store.Copy(e);   // image names become addresses on this server
    foreach (var p in copy.Protocols) p.Images = p.Images?.Select(i => $"{r.Scheme}://{r.Host}/icon/{Uri.EscapeDataString(i)}").ToList();
    return copy;
});
Api("GET", "Protocol/ecucommand", async (r, u) => Q(r, "ids").Split('|', StringSplitOptions.RemoveEmptyEntries).Distinct()
    .Select(id => seed.CommandsNew.TryGetValue(id, out var c) ? c : null).Where(c => c != null).ToList());
app.MapPost("Protocol/MenuFile", (HttpRequest r) => Guard(async () =>
{
    store.Authorize(Q(r, "SessionID"));
    var m = await Body<N.C.MenuFile>(r) ?? new N.C.MenuFile();
    var found = seed.MenuFiles.TryGetValue(m.Path ?? "", out var text);
    return Json(new N.C.MenuFile { Path = m.Path, Result = found, Message = found ? "OK" : "No file " + m.Path, Data = found ? Encoding.UTF8.GetBytes(text) : null });
}));

// ---------- VIN service (Koparka) ----------
app.MapPost("api/koparka/startrequest", (HttpRequest r) => Guard(async () =>
{
    var req = await Body<Koparka.KoparkaRequest>(r) ?? throw new Fail(400, "No request.");
    store.Authorize(req.SessionID);
    var vin = req.Vin?.Trim().ToUpperInvariant() ?? "";
    if (vin.Length != 17 || vin.Any(c => !char.IsAsciiLetterOrDigit(c) || "IOQ".Contains(c))) throw new Fail(400, "A VIN has 17 letters and digits, without I, O and Q.");
    req.Vin = vin;
    lock (store.Lock) store.VinJobs[vin] = (req, DateTime.Now);
    return Json(Work.Vin(store, req, DateTime.Now));
}));
app.MapGet("api/koparka/statusofrequest", (HttpRequest r) => Guard(async () =>
{
    store.Authorize(Q(r, "sessionID"));
    (Koparka.KoparkaRequest Request, DateTime Started) job;
    lock (store.Lock) if (!store.VinJobs.TryGetValue(Q(r, "vin"), out job)) throw new Fail(404, "No request for VIN " + Q(r, "vin"));
    return Json(Work.Vin(store, job.Request, job.Started));
}));

// ---------- box firmware ----------
static string Serial(HttpRequest r) { var s = r.Query["serialNumber"].ToString(); return s.Length is > 0 and <= 64 && s.All(Uri.IsHexDigit) ? s : throw new Fail(400, "Bad serial number."); }
app.MapGet("api/GetLatestVersion", (HttpRequest r) => Guard(async () => { Serial(r); return Results.Text(seed.Firmware.Latest + ".bin"); }));
app.MapGet("api/GetFirmwareFile", (HttpRequest r) => Guard(async () => { Serial(r); return Results.File(Work.Firmware(seed.Firmware), "application/octet-stream", seed.Firmware.Latest + ".bin"); }));

app.Run();
