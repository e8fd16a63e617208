// Stand-in for the GarvoRio API server (not reachable here): an HttpListener on 127.0.0.1 serving, under /api/v1,
// the calls the app makes (RestService, ModelsDataStore, SyncService, the image URLs), on the data in Store.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace GarvorioServer
{
    public class Server
    {
        public Store Data { get; private set; }
        public int Port { get; private set; }
        HttpListener _listener;

        static void Main(string[] args)
        {
            var server = Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
            Console.WriteLine($"GarvoRio server stand-in on http://127.0.0.1:{server.Port}/api/v1");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port)
        {
            var seedFile = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "seed.json");
            var server = new Server { Port = port, Data = JsonConvert.DeserializeObject<Store>(File.ReadAllText(seedFile)) };
            server.DrawPictures();
            server._listener = new HttpListener();
            server._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            server._listener.Start();
            _ = server.Loop();
            return server;
        }

        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        /// <summary>Logos are squares in a colour taken from the id; item pictures are filled with their first label's colour.</summary>
        void DrawPictures()
        {
            var palette = new[] { "#E91E63", "#3F51B5", "#009688", "#FF9800", "#795548" };
            string Pick(string id) => palette[Math.Abs(id.Sum(c => c)) % palette.Length];
            foreach (var m in Data.Models.Where(m => m.HasLogo))
                Data.Files[$"models/{m.Id}/logo"] = Draw(96, 96, Pick(m.Id));
            foreach (var d in Data.Datasets.Where(d => d.HasLogo))
                Data.Files[$"datasets/{d.Id}/logo"] = Draw(96, 96, Pick(d.Id));
            foreach (var i in Data.Items.Where(i => !string.IsNullOrEmpty(i.Extension)))
            {
                var labelId = Data.Annotations.FirstOrDefault(a => a.ItemId == i.Id)?.LabelId;
                var label = Data.Datasets.SelectMany(d => d.Versions).SelectMany(v => v.Labels).FirstOrDefault(l => l.Id == labelId);
                Data.Files[$"items/{i.Id}"] = Draw(256, 192, label?.Color ?? "#C0C0C0");
            }
        }

        static byte[] Draw(int w, int h, string color)
        {
            using var bmp = new SKBitmap(w, h);
            bmp.Erase(SKColor.Parse(color));
            return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        class Reply
        {
            public int Status = 200;
            public byte[] Body;
            public string Type = "application/json";
        }

        static Reply Json(object o, int status = 200) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(o is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(o)) };
        static Reply Err(int status, string message) => Json(new JObject { ["error"] = message }, status);

        void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                using var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                if (!path.StartsWith("/api/v1/"))
                    reply = Err(404, "not found");
                else
                    lock (Data)
                        reply = Route(ctx.Request, path.Substring(8).Split('/'), ms.ToArray());
            }
            catch (Exception e)
            {
                reply = Err(500, e.Message);
            }
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.Type;
                ctx.Response.ContentLength64 = reply.Body.Length;
                ctx.Response.OutputStream.Write(reply.Body);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        Reply Route(HttpListenerRequest req, string[] s, byte[] body)
        {
            string[] a = null;
            bool Is(string method, string pattern)
            {
                var p = pattern.Split('/');
                if (req.HttpMethod != method || p.Length != s.Length)
                    return false;
                var caps = new List<string>();
                for (int i = 0; i < p.Length; i++)
                {
                    if (p[i] == "*") caps.Add(s[i]);
                    else if (p[i] != s[i]) return false;
                }
                a = caps.ToArray();
                return true;
            }
            JObject In() => JObject.Parse(Encoding.UTF8.GetString(body));

            if (Is("GET", "status"))
                return Json(new JObject { ["status"] = "ok" });
            if (Is("POST", "login"))
            {
                var c = In();
                var u = Data.Users.FirstOrDefault(x => x.Username == (string)c["username"] && x.Password == (string)c["password"]);
                return u == null ? Err(401, "wrong username or password") : Json(LoginReply(u));
            }
            if (Is("POST", "register"))
            {
                var r = In().ToObject<User>();
                if (string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrWhiteSpace(r.Password) || string.IsNullOrWhiteSpace(r.Email))
                    return Err(400, "username, password and email are needed");
                if (Data.Users.Any(x => x.Username == r.Username))
                    return Err(409, "username taken");
                var u = new User { Id = Data.NewId("u"), Username = r.Username, Password = r.Password, Email = r.Email, Name = r.Username, Firstname = r.Username, Apikey = Guid.NewGuid().ToString("N") };
                Data.Users.Add(u);
                return Json(LoginReply(u));
            }

            var auth = req.Headers["Authorization"] ?? "";
            var colon = auth.LastIndexOf(':');
            var me = colon < 0 ? null : Data.Users.FirstOrDefault(x => x.Username == auth.Substring(0, colon) && x.Apikey == auth.Substring(colon + 1));
            if (me == null)
                return Err(401, "Authorization: username:apikey needed");

            if (Is("DELETE", "users/*"))
            {
                Data.Users.Remove(me);
                return Json(new JObject { ["id"] = me.Id });
            }

            // Models
            Model FindModel(string id) => Data.Models.FirstOrDefault(m => m.Id == id && (m.Public || m.UserId == me.Id || m.SharedWith.Contains(me.Id)));
            if (Is("GET", "models"))
                return Json(new JArray(Data.Models.Where(m => FindModel(m.Id) != null).Select(m => ModelOut(m, me))));
            if (Is("GET", "models/*/download/*"))
            {
                var m = FindModel(a[0]);
                if (m == null)
                    return Err(404, "no such model");
                var detector = m.Kind == "object_detection";
                switch (a[1])
                {
                    case "tflite" when m.HasTFLiteModel:
                        // The Android device stand-in's interpreter file; PredictionService reads shape[1], shape[2] (NHWC)
                        // of a detector and shape[2], shape[3] (NCHW) of a classifier as width and height.
                        var shape = m.Input ?? (detector ? new() { 1, m.InputWidth, m.InputHeight, 3 } : new() { 1, 3, m.InputWidth, m.InputHeight });
                        return Json(new JObject { ["input"] = new JArray(shape), ["outputs"] = detector ? 3 : 1 });
                    case "labels" or "names" when m.Labels.Count > 0:
                        return new Reply { Body = Encoding.UTF8.GetBytes(string.Join("\n", m.Labels) + "\n"), Type = "text/plain" };
                    case "logo" when Data.Files.ContainsKey($"models/{m.Id}/logo"):
                        return Picture(Data.Files[$"models/{m.Id}/logo"]);
                }
                return Err(404, $"the model has no {a[1]}");
            }

            // Inferences
            Inference FindInference(string id) => Data.Inferences.FirstOrDefault(i => i.Id == id && i.UserId == me.Id);
            if (Is("POST", "inferences/*"))
            {
                var m = FindModel(a[0]);
                if (m == null)
                    return Err(404, "no such model");
                var (file, fileName) = Multipart(req, body);
                if (file == null)
                    return Err(400, "multipart file needed");
                using var bmp = SKBitmap.Decode(file);
                var inf = new Inference
                {
                    Id = Data.NewId("inf"), Name = Path.GetFileNameWithoutExtension(fileName), Extension = Path.GetExtension(fileName).TrimStart('.'),
                    UserId = me.Id, ModelId = m.Id, ModelVersionId = m.ActiveVersionId, ApplicationId = m.ApplicationId,
                    PrivacyEnabled = m.PrivacyEnabled
                };
                if (m.Kind == "object_detection") Detect(m, bmp, inf); else Classify(m, bmp, inf);
                Data.Inferences.Add(inf);
                if (!m.PrivacyEnabled)
                    Data.Files[$"inferences/{inf.Id}"] = file;
                return Json(inf);
            }
            if (Is("PUT", "inferences/*"))
            {
                var inf = FindInference(a[0]);
                if (inf == null)
                    return Err(404, "no such inference");
                var j = In();
                if (j["error_reported"] != null)
                    inf.ErrorReported = (bool)j["error_reported"];
                return Json(inf);
            }
            if (Is("POST", "inferences/*/add"))
            {
                var m = FindModel(a[0]);
                if (m == null)
                    return Err(404, "no such model");
                var inf = In().ToObject<Inference>();
                inf.Id = Data.NewId("inf");
                inf.UserId = me.Id;
                inf.ModelId = m.Id;
                inf.InferenceItems ??= new();
                foreach (var item in inf.InferenceItems)
                {
                    item.Id = Data.NewId("ii");
                    item.InferenceId = inf.Id;
                }
                Data.Inferences.Add(inf);
                return Json(inf);
            }
            if (Is("POST", "inferences/*/upload"))
            {
                var inf = FindInference(a[0]);
                if (inf == null)
                    return Err(404, "no such inference");
                var (file, fileName) = Multipart(req, body);
                if (file == null)
                    return Err(400, "multipart file needed");
                Data.Files[$"inferences/{inf.Id}"] = file;
                inf.Extension ??= Path.GetExtension(fileName).TrimStart('.');
                return Json(inf);
            }

            // Datasets
            Dataset FindDataset(string id) => Data.Datasets.FirstOrDefault(d => d.Id == id && (d.Public || d.UserId == me.Id || d.SharedWith.Contains(me.Id)));
            if (Is("GET", "datasets"))
                return Json(new JArray(Data.Datasets.Where(d => FindDataset(d.Id) != null).Select(d => DatasetOut(d, me))));
            if (Is("POST", "datasets"))
            {
                var d = In().ToObject<Dataset>();
                d.Id = Data.NewId("d");
                d.UserId = me.Id;
                d.SharedWith = new();
                d.ContentType ??= "images";
                d.HasLogo = false;
                d.Versions = new() { new DatasetVersion { Id = Data.NewId("v"), Name = "Version 1" } };
                Data.Datasets.Add(d);
                return Json(DatasetOut(d, me));
            }
            if (Is("GET", "datasets/*/logo"))
            {
                var d = FindDataset(a[0]);
                return d != null && Data.Files.TryGetValue($"datasets/{d.Id}/logo", out var logo) ? Picture(logo) : Err(404, "no logo");
            }
            if (s.Length >= 5 && s[0] == "datasets" && s[2] == "versions")
            {
                var d = FindDataset(s[1]);
                var v = d?.Versions.FirstOrDefault(x => x.Id == s[3]);
                if (v == null)
                    return Err(404, "no such dataset version");
                Item FindItem(string id) => Data.Items.FirstOrDefault(i => i.Id == id && i.VersionId == v.Id);
                if (Is("GET", "datasets/*/versions/*/items"))
                {
                    var q = req.QueryString;
                    int pageSize = int.Parse(q["pageSize"]);
                    int page = int.Parse(q["pageCount"]);
                    string splitId = q["splitId"], labelId = q["labelId"];
                    bool Annotated(Annotation x, Item i) => x.ItemId == i.Id && (string.IsNullOrEmpty(splitId) || x.SplitId == splitId);
                    var items = Data.Items.Where(i => i.VersionId == v.Id && (string.IsNullOrEmpty(splitId) || i.SplitIds.Contains(splitId)));
                    if (q["onlyUnlabelled"] == "true")
                        items = items.Where(i => !Data.Annotations.Any(x => Annotated(x, i)));
                    else if (!string.IsNullOrEmpty(labelId))
                        items = items.Where(i => Data.Annotations.Any(x => Annotated(x, i) && x.LabelId == labelId));
                    return Json(new JArray(items.Skip(page * pageSize).Take(pageSize).Select(i => ItemOut(i, v))));
                }
                if (Is("POST", "datasets/*/versions/*/items"))
                {
                    var j = In();
                    var item = j.ToObject<Item>();
                    item.Id = Data.NewId("i");
                    item.DatasetId = d.Id;
                    item.VersionId = v.Id;
                    item.SplitIds = (j["splits"] as JArray ?? new JArray()).Select(x => (string)x["id"]).Where(id => v.Splits.Any(x => x.Id == id)).Distinct().ToList();
                    Data.Items.Add(item);
                    return Json(ItemOut(item, v));
                }
                if (Is("POST", "datasets/*/versions/*/annotations"))
                {
                    var ann = In().ToObject<Annotation>();
                    ann.Id = Data.NewId("a");
                    Data.Annotations.Add(ann);
                    return Json(ann);
                }
                if (Is("POST", "datasets/*/versions/*/items/*/upload"))
                {
                    var item = FindItem(a[2]);
                    if (item == null)
                        return Err(404, "no such item");
                    var (file, fileName) = Multipart(req, body);
                    if (file == null)
                        return Err(400, "multipart file needed");
                    Data.Files[$"items/{item.Id}"] = file;
                    item.Extension ??= Path.GetExtension(fileName).TrimStart('.');
                    return Json(ItemOut(item, v));
                }
                if (Is("GET", "datasets/*/versions/*/items/*/download"))
                {
                    var item = FindItem(a[2]);
                    if (item == null || !Data.Files.TryGetValue($"items/{item.Id}", out var file))
                        return Err(404, "no such item picture");
                    return req.QueryString["thumbnail"] == "true" ? Thumbnail(file, 128) : Picture(file);
                }
            }

            if (Is("POST", "trainingrequests"))
            {
                var t = In().ToObject<TrainingRequest>();
                t.Id = Data.NewId("t");
                t.UserId = me.Id;
                Data.TrainingRequests.Add(t);
                return Json(t);
            }
            return Err(404, "not found");
        }

        static JObject LoginReply(User u)
        {
            var j = JObject.FromObject(u);
            j.Remove("password");
            return j;
        }

        static JObject ModelOut(Model m, User me)
        {
            var j = JObject.FromObject(m);
            j.Remove("shared_with");
            j["shared_with_me"] = m.SharedWith.Contains(me.Id);
            return j;
        }

        static JObject DatasetOut(Dataset d, User me)
        {
            var j = JObject.FromObject(d);
            j.Remove("shared_with");
            j["shared_with_me"] = d.SharedWith.Contains(me.Id);
            return j;
        }

        JObject ItemOut(Item i, DatasetVersion v)
        {
            var j = JObject.FromObject(i);
            j.Remove("split_ids");
            j["splits"] = JArray.FromObject(v.Splits.Where(x => i.SplitIds.Contains(x.Id)));
            j["Annotations"] = JArray.FromObject(Data.Annotations.Where(x => x.ItemId == i.Id));
            return j;
        }

        static Reply Picture(byte[] file) =>
            new Reply { Body = file, Type = file.Length > 3 && file[1] == 'P' && file[2] == 'N' ? "image/png" : "image/jpeg" };

        static Reply Thumbnail(byte[] file, int size)
        {
            using var bmp = SKBitmap.Decode(file);
            var scale = Math.Min(1.0, (double)size / Math.Max(bmp.Width, bmp.Height));
            using var small = bmp.Resize(new SKImageInfo(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale))), SKFilterQuality.Medium);
            var png = Picture(file).Type == "image/png";
            return Picture(small.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 85).ToArray());
        }

        /// <summary>The part named "file" of a multipart/form-data body, with its file name.</summary>
        static (byte[], string) Multipart(HttpListenerRequest req, byte[] body)
        {
            var b = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!b.Success)
                return (null, null);
            var delimiter = Encoding.ASCII.GetBytes("--" + b.Groups[1].Value);
            var headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            for (int start = IndexOf(body, delimiter, 0); start >= 0;)
            {
                int next = IndexOf(body, delimiter, start + delimiter.Length);
                int head = IndexOf(body, headEnd, start);
                if (next < 0 || head < 0 || head > next)
                    break;
                var headers = Encoding.UTF8.GetString(body, start, head - start);
                if (Regex.IsMatch(headers, "[;\\s]name=\"?file\"?(;|\\s|$)"))
                {
                    var name = Regex.Match(headers, "filename=\"?([^\";\r\n]*)");
                    return (body[(head + 4)..(next - 2)], name.Success ? name.Groups[1].Value : "upload.jpg");
                }
                start = next;
            }
            return (null, null);
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int k = 0;
                while (k < needle.Length && hay[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>Label of the colour channel with the highest mean; confidence is its share of the sum of the means.</summary>
        static void Classify(Model m, SKBitmap bmp, Inference inf)
        {
            var sums = new double[3];
            foreach (var p in bmp.Pixels)
            {
                sums[0] += p.Red; sums[1] += p.Green; sums[2] += p.Blue;
            }
            int best = Array.IndexOf(sums, sums.Max());
            inf.Prediction = m.Labels[best];
            inf.Confidence = sums.Sum() > 0 ? (float)(sums[best] / sums.Sum()) : 1f / 3;
        }

        /// <summary>One box per colour channel that clearly dominates some pixels (that channel over 128, the other two
        /// under 100, on at least 0.1% of the picture): the bounding box of those pixels, as fractions of the picture.</summary>
        static void Detect(Model m, SKBitmap bmp, Inference inf)
        {
            int w = bmp.Width, h = bmp.Height;
            var count = new int[3];
            var box = Enumerable.Range(0, 3).Select(_ => new[] { w, h, -1, -1 }).ToArray();
            var pixels = bmp.Pixels;
            var rgb = new byte[3];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = pixels[y * w + x];
                    (rgb[0], rgb[1], rgb[2]) = (p.Red, p.Green, p.Blue);
                    for (int c = 0; c < 3; c++)
                        if (rgb[c] > 128 && rgb[(c + 1) % 3] < 100 && rgb[(c + 2) % 3] < 100)
                        {
                            count[c]++;
                            var b = box[c];
                            b[0] = Math.Min(b[0], x); b[1] = Math.Min(b[1], y); b[2] = Math.Max(b[2], x); b[3] = Math.Max(b[3], y);
                        }
                }
            var boxes = new JArray();
            var counts = new JArray();
            for (int c = 0; c < 3; c++)
            {
                var found = count[c] > 0 && count[c] >= w * h / 1000;
                var label = m.Labels[c];
                counts.Add(new JObject { ["Label"] = label, ["Total"] = found ? 1 : 0 });
                if (!found)
                    continue;
                double x0 = (double)box[c][0] / w, y0 = (double)box[c][1] / h, x1 = (double)(box[c][2] + 1) / w, y1 = (double)(box[c][3] + 1) / h;
                boxes.Add(new JObject
                {
                    ["ClassIndex"] = c, ["Label"] = label, ["Score"] = 1.0,
                    ["coordinates"] = new JObject
                    {
                        ["x_min"] = x0, ["y_min"] = y0, ["x_max"] = x1, ["y_max"] = y1
                    }
                });
            }
            inf.Confidence = boxes.Count > 0 ? 1f : 0f;
            inf.Result = new JObject { ["Kind"] = m.Kind, ["Count"] = counts, ["Boxes"] = boxes }.ToString(Formatting.None);
        }
    }
}
