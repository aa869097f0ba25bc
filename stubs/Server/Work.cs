// Stands in for the maker's server: the work behind its answers (file database, controller reading, VIN decoding, firmware, icons, libraries).
using API;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Text;

namespace ServerStub
{
    public static class Work
    {
        // ---------- file database: folders are the paths of the seeded files ----------
        static string Norm(string p) => "/" + (p ?? "").Trim().Trim('/');

        public static Folder ListFolder(Store s, string path, int tokens)
        {
            var dir = Norm(path);
            var prefix = dir == "/" ? "/" : dir + "/";
            var under = s.Seed.Files.Where(f => f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            if (under.Count == 0) throw new Fail(404, "Folder not found: " + dir);
            return new Folder
            {
                Path = dir,
                Tokeny = tokens,
                SubfoldersDef = under.Select(f => f.Path.Substring(prefix.Length).Split('/')).Where(p => p.Length > 1)
                    .Select(p => p[0]).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => new SubfolderDefinition { Name = n, Path = prefix + n }).ToList(),
                FilesDef = under.Where(f => !f.Path.Substring(prefix.Length).Contains('/')).Select(Def).ToList(),
            };
        }

        public static Folder Search(Store s, string term, int tokens)
        {
            term = (term ?? "").Trim();
            bool Hit(string x) => term.Length > 0 && x.Contains(term, StringComparison.OrdinalIgnoreCase);
            var folders = s.Seed.Files.SelectMany(f => Enumerable.Range(1, f.Path.Count(c => c == '/') - 1)
                    .Select(n => string.Join("/", f.Path.Split('/').Take(n + 1))))
                .Distinct(StringComparer.OrdinalIgnoreCase).Where(p => Hit(p.Split('/').Last()));
            return new Folder
            {
                Path = term,
                Tokeny = tokens,
                SubfoldersDef = folders.Select(p => new SubfolderDefinition { Name = p.Split('/').Last(), Path = p }).ToList(),
                FilesDef = s.Seed.Files.Where(f => Hit(f.Path.Split('/').Last())).Select(Def).ToList(),
            };
        }

        static FileDefinition Def(SeedFile f) => new() { Path = f.Path, Name = f.Path.Split('/').Last(), Price = f.Price, File = f.Id };

        public static FileRequst Buy(Store s, SeedUser u, FileRequst req)
        {
            var f = s.Seed.Files.FirstOrDefault(x => x.Id == (req?.File ?? req?.Definition?.File));
            if (f == null) throw new Fail(404, "File not found.");
            var def = Def(f);
            var answer = new FileRequst { Path = req.Path, File = f.Id, Definition = def };
            if (u.Demo) { answer.Message = "Demo version does not allow to execute this action."; return answer; }
            bool again;
            lock (s.Lock) again = s.Purchases.Contains((u.Login, f.Id));
            if (!again && !s.Charge(u, f.Price))
            {
                answer.Message = $"You have not enough tokens ({u.Tokens}) to download {def.Name}, it costs {f.Price}.";
                return answer;
            }
            lock (s.Lock) s.Purchases.Add((u.Login, f.Id));
            answer.Message = again
                ? $"File {def.Name} was bought before and has been sent again to {u.Email}, no tokens charged."
                : $"File {def.Name} has been sent to {u.Email}. {f.Price} token(s) charged, {u.Tokens} left.";
            return answer;
        }

        // ---------- controller reading: fields at offsets the controller's layout defines ----------
        public static List<DaneSterownika> ReadController(Store s, SeedUser u, SterownikMethodRequest req)
        {
            var def = s.Seed.ControllerTypes.SelectMany(t => t.Marki1 ?? new()).SelectMany(m => m.Modele1 ?? new())
                .SelectMany(m => m.Sterowniki1 ?? new()).FirstOrDefault(x => x.Id == req?.SterownikID)
                ?? throw new Fail(404, "Unknown controller " + req?.SterownikID);
            var layout = s.Seed.Layouts[def.Id];
            var files = new List<byte[]>();
            for (int i = 0; i < def.Files.Count; i++)
            {
                var data = req.Files?.ElementAtOrDefault(i)?.Data;
                if (data == null) throw new Fail(400, $"Missing file: {def.Files[i].Name}");
                if (def.Files[i].Size is int size && data.Length != size)
                    throw new ArgumentOutOfRangeException(nameof(req.Files), data.Length, $"{def.Files[i].Name} must be {size} bytes");
                files.Add(data);
            }
            if (u.Demo) return new() { new DaneSterownika { Name = "Demo", Value = "-----", HasAlert = true, Alert = "Demo version does not allow to execute this action." } };
            // the fields are computed before tokens are taken, so a file that does not fit costs nothing
            var result = layout.Select(f => ReadField(f, files[f.File])).ToList();
            if (!s.Charge(u, def.Price ?? 0))
                return new() { new DaneSterownika { Name = "Tokens", Value = u.Tokens.ToString(), HasAlert = true, Alert = $"You have not enough tokens, reading {def.Name} costs {def.Price}." } };
            return result;
        }

        static DaneSterownika ReadField(Field f, byte[] d)
        {
            var r = new DaneSterownika { Name = f.Name, HasAlert = false };
            var b = d.AsSpan(f.Offset, f.Kind == "length" ? 0 : f.Length);   // out of range throws ArgumentOutOfRangeException
            switch (f.Kind)
            {
                case "length": r.Value = d.Length + " bytes"; break;
                case "ascii":
                    var t = new string(b.ToArray().Select(c => c >= 0x20 && c < 0x7F ? (char)c : ' ').ToArray()).Trim();
                    r.Value = t.Length == 0 ? "(empty)" : t; break;
                case "bcdDate": r.Value = $"20{b[2]:X2}-{b[1]:X2}-{b[0]:X2}"; break;
                case "u32le": r.Value = BitConverter.ToUInt32(b).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " km"; break;
                case "u16le": r.Value = BitConverter.ToUInt16(b) + " h"; break;
                case "hex": r.Value = Convert.ToHexString(b); break;
                case "crash":
                    r.Value = b[0] == 0 || b[0] == 0xFF ? "No crash data" : b[0] + " crash record(s)";
                    if (r.Value != "No crash data") { r.HasAlert = true; r.Alert = $"Crash data stored: {b[0]} record(s). The module must be cleared before it is refitted."; }
                    break;
                case "sum16":
                    ushort stored = BitConverter.ToUInt16(b), sum = 0;
                    foreach (var c in d.AsSpan(0, f.Offset)) sum += c;
                    r.Value = stored == sum ? $"OK ({sum:X4})" : $"Wrong: stored {stored:X4}, computed {sum:X4}";
                    if (stored != sum) { r.HasAlert = true; r.Alert = $"Checksum is wrong (stored {stored:X4}, computed {sum:X4}), the file may be damaged."; }
                    break;
                default: throw new Fail(500, "Unknown field kind " + f.Kind);
            }
            return r;
        }

        // ---------- VIN service ----------
        public static Koparka.VinData Vin(Store s, Koparka.KoparkaRequest req, DateTime started)
        {
            var vin = req.Vin.ToUpperInvariant();
            if (DateTime.Now - started < TimeSpan.FromSeconds(2)) return new() { Vin = vin, Status = "processing" };
            const string years = "ABCDEFGHJKLMNPRSTVWXY123456789";
            int yi = years.IndexOf(vin[9]), year = yi < 0 ? 0 : 1980 + yi;
            while (year + 30 <= DateTime.Now.Year + 1) year += 30;
            const string weights = "8765432X098765432";
            int sum = 0;
            for (int i = 0; i < 17; i++)
            {
                var c = vin[i];
                int v = char.IsDigit(c) ? c - '0' : "ABCDEFGH".IndexOf(c) >= 0 ? "ABCDEFGH".IndexOf(c) + 1 : "JKLMN".IndexOf(c) >= 0 ? "JKLMN".IndexOf(c) + 1 : c == 'P' ? 7 : c == 'R' ? 9 : "STUVWXYZ".IndexOf(c) + 2;
                sum += v * (weights[i] == 'X' ? 10 : weights[i] - '0');
            }
            var check = sum % 11 == 10 ? 'X' : (char)('0' + sum % 11);
            var data = new Dictionary<string, string>
            {
                ["WMI"] = vin[..3],
                ["Manufacturer"] = s.Seed.Wmi.TryGetValue(vin[..3], out var m) ? m : "unknown",
                ["VDS"] = vin[3..9],
                ["ModelYear"] = year == 0 ? "unknown" : year.ToString(),
                ["Plant"] = vin[10].ToString(),
                ["Serial"] = vin[11..],
                ["CheckDigit"] = vin[8] == check ? "valid" : $"not valid (expected {check}, used by North-American VINs)",
                ["Model"] = req.Model ?? "",
                ["Frames"] = (req.Ramki?.Count ?? 0).ToString(),
            };
            for (int i = 0; i < (req.Ramki?.Count ?? 0); i++)
                data["Frame" + (i + 1)] = req.Ramki[i].Replace(" ", "").Length / 2 + " bytes";
            return new() { Vin = vin, Status = "done", Data = data };
        }

        // ---------- firmware image: header with the version, filler derived from it, CRC-32 at the end ----------
        public static byte[] Firmware(SeedFirmware fw)
        {
            var img = new byte[fw.SizeKB * 1024];
            var head = Encoding.ASCII.GetBytes(fw.Latest + "\0");   // the box reports the first 32 bytes (to the NUL) as its version
            head.CopyTo(img, 0);
            var rnd = new Random(fw.Latest.Aggregate(17, (h, c) => h * 31 + c));
            rnd.NextBytes(img.AsSpan(head.Length, img.Length - head.Length - 4));
            uint crc = 0xFFFFFFFF;
            foreach (var b in img.AsSpan(0, img.Length - 4)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            BitConverter.GetBytes(~crc).CopyTo(img, img.Length - 4);
            return img;
        }

        // ---------- icons: a badge with the icon's name ----------
        public static string Icon(string name)
        {
            var label = System.Net.WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(name).ToUpperInvariant());
            var hue = name.Aggregate(0, (h, c) => (h * 31 + c) & 0xFFFF) % 360;
            return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"96\" height=\"96\" viewBox=\"0 0 96 96\"><rect width=\"96\" height=\"96\" rx=\"16\" fill=\"hsl({hue},55%,45%)\"/>"
                 + $"<text x=\"48\" y=\"56\" font-family=\"sans-serif\" font-size=\"{(label.Length > 5 ? 14 : 20)}\" fill=\"#fff\" text-anchor=\"middle\">{label}</text></svg>";
        }

        // ---------- vehicle libraries: compiled from libs/{name}.cs on first request ----------
        static readonly Dictionary<string, byte[]> _libraries = new();

        public static byte[] Library(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.All(char.IsLetterOrDigit)) throw new Fail(400, "Bad library name.");
            lock (_libraries)
            {
                if (_libraries.TryGetValue(name, out var done)) return done;
                var src = Path.Combine(AppContext.BaseDirectory, "libs", name + ".cs");
                if (!File.Exists(src)) throw new Fail(404, "No library " + name);
                var refs = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                    .Append(typeof(API.UDS).Assembly.Location).Append(typeof(N.C).Assembly.Location).Distinct()
                    .Select(p => MetadataReference.CreateFromFile(p));
                var comp = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(File.ReadAllText(src)) }, refs,
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
                using var ms = new MemoryStream();
                var emit = comp.Emit(ms);
                if (!emit.Success)
                    throw new Fail(500, "Library build failed: " + string.Join("\n", emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
                return _libraries[name] = ms.ToArray();
            }
        }
    }
}
