// Stand-in for EVVOVEL's remote APIs (the FS student API behind its gateway, the portal's leave list, the study-admin
// REST service): a small
// HttpListener server that computes each answer from its own data file (data.json) and the request. Not the real services.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Api
{
	public static class Program
	{
		private static readonly JObject data = JObject.Parse(new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("data.json")).ReadToEnd());

		// Usage: Api.exe [prefix], e.g. http://127.0.0.1:5077/
		public static void Main(string[] args)
		{
			var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5077/";
			Start(prefix);
			Console.WriteLine("Listening on " + prefix);
			Thread.Sleep(Timeout.Infinite);
		}

		public static HttpListener Start(string prefix)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					var context = await listener.GetContextAsync();
					var (status, body) = Answer(context.Request);
					var bytes = Encoding.UTF8.GetBytes(body?.ToString() ?? "");
					context.Response.StatusCode = status;
					context.Response.ContentType = "application/json; charset=utf-8";
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			});
			return listener;
		}

		private static (int, JToken) Answer(HttpListenerRequest request)
		{
			// Empty path segments are ignored, as in student-api//personer/...
			var path = string.Join("/", request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
			var query = request.QueryString;
			if (request.Headers[path.Contains("Rest/") ? "ApiKey" : "X-Gravitee-Api-Key"] == null)
				return (401, null);
			Match match;
			if (Regex.IsMatch(path, "(studie-api|fs-bottsa-api)/studieretter$"))
				return (200, Items("studieretter", s => s["person"]["personlopenummer"], query["person.personlopenummer"], s => s));
			if (path.EndsWith("api/permisjoner.json"))
				return (200, data["permisjoner"]);
			if ((match = Regex.Match(path, "student-api/personer/([^/]+)$")).Success)
				return Found(data["personer"].FirstOrDefault(p => (string)p["personlopenummer"] == match.Groups[1].Value));
			if ((match = Regex.Match(path, "^(.*student-api)/studentvurderinger$")).Success)
			{
				var emner = request.Url.GetLeftPart(UriPartial.Authority) + "/" + match.Groups[1].Value + "/emner/";
				return (200, Items("studentvurderinger", v => v["personlopenummer"], query["person.personlopenummer"], v => new JObject
				{
					["vurderingsenhet"] = new JObject { ["vurderingskombinasjon"] = new JObject { ["emne"] = new JObject { ["kode"] = v["emnekode"], ["href"] = emner + v["emnekode"] } } }
				}));
			}
			if ((match = Regex.Match(path, "student-api/emner/([^/]+)$")).Success)
				return Found(data["emner"].FirstOrDefault(e => (string)e["kode"] == match.Groups[1].Value));
			if (path.EndsWith("Rest/Kurs"))
			{
				var kurs = data["kurs"].Where(k => (string)k["orgnr"] == query["orgnr"]).ToList();
				return Found(kurs.Count == 0 ? null : new JObject { ["resultat"] = kurs.Count == 1 ? kurs[0] : new JArray(kurs) });
			}
			if (path.EndsWith("Rest/Emner"))
			{
				var emne = data["restEmner"].FirstOrDefault(e => (string)e["Emnekatalogkode"] == query["key"]);
				return Found(emne == null ? null : new JObject { ["resultat"] = emne });
			}
			return (404, null);
		}

		private static JObject Items(string list, Func<JToken, JToken> key, string value, Func<JToken, JToken> item) =>
			new JObject { ["items"] = new JArray(data[list].Where(t => (string)key(t) == value).Select(item)) };

		private static (int, JToken) Found(JToken item) => item == null ? (404, null) : (200, item);
	}
}
