// Stand-in for the IP-Granite appliance's central-management HTTP API (/rwms/v2), which the client calls
// through the tunnel after a connection (BuddyOperation.CentralManagement). It serves a data folder:
//   ManagementServer.exe <prefix, e.g. http://127.0.0.1:18080/> <data folder>
// and prints one line to stdout once it listens. The data folder holds (read anew on every request):
//   system.json           the IP-Granite system: {"ID", "Name", optional "CertificateIDs": [...]}; the
//                         server adds ProfileIDs, AlgorithmIDs and LastUpdateUTC (the newest write time of
//                         system.json, profiles/, algorithms/ and their files)
//   profiles/*.json       one profile object each, as the client's Profile serialises ("ID", "Name",
//                         "Description", "LastUpdateUTC", "Devices"); the ID defaults to the file name without
//                         .json, LastUpdateUTC to the file's write time. No folder: the list is null.
//   algorithms/<id>.ndp   algorithm packages (stubs/ndpp format), listed by file name. No folder: the list is null.
//   software.json         an array of {"ProductID", optional "Platform", "Buddy": {"Version"}, "Filename",
//                         optional "sha256", optional "URLList": [{"URL", "VPN"}]}
//   software/<Filename>   optional installer: gives the sha256 when the entry has none, a URLList when the entry
//                         has none (this server, "VPN": true), and is served at GET /rwms/v2/software/<Filename>
//   posted/               written by the server: every POST body as NNNN-token.pem or NNNN-status.json
//                         (NNNN counts on from the highest number already there)
// Times are UTC in whole seconds ("2024-05-01T10:00:00Z"). POST /token takes a PEM certificate and answers
// {"Token"}: the hex SHA-256 of the certificate's DER. The lists and /status take only tokens this run issued
// (401 otherwise); errors answer {"Error"} with 400, 401, 404, 405 or 500.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManagementServer
{
  class Program
  {
    #region Private Fields
    private const string ApiPrefix = "/rwms/v2/";
    private static string DataFolder;
    private static readonly ConcurrentDictionary<string, bool> Tokens = new ConcurrentDictionary<string, bool>();
    private static readonly object PostedLock = new object();
    private static int PostedCount = 0;
    #endregion

    /// <summary>
    /// An answer other than 200, with its reason.
    /// </summary>
    private class HttpError : Exception
    {
      public readonly int Status;

      public HttpError(int status, string message) : base(message)
      {
        Status = status;
      }
    }

    static int Main(string[] args)
    {
      if (args.Length != 2 || !Directory.Exists(args[1]))
      {
        Console.Error.WriteLine("usage: ManagementServer.exe <prefix, e.g. http://127.0.0.1:18080/> <data folder>");
        return 2;
      }
      DataFolder = Path.GetFullPath(args[1]);
      string posted = Path.Combine(DataFolder, "posted");
      if (Directory.Exists(posted))
      {
        PostedCount = Directory.GetFiles(posted).Select(f => Regex.Match(Path.GetFileName(f), @"^\d+"))
                               .Where(m => m.Success).Select(m => int.Parse(m.Value)).DefaultIfEmpty(0).Max();
      }

      HttpListener listener = new HttpListener();
      listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
      try
      {
        listener.Start();
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("ManagementServer: cannot listen on " + args[0] + ": " + e.Message);
        return 1;
      }
      Console.WriteLine("ManagementServer listening on " + args[0] + " serving " + DataFolder);
      Console.Out.Flush();

      while (true)
      {
        HttpListenerContext context = listener.GetContext();
        ThreadPool.QueueUserWorkItem(_ => handle(context));
      }
    }

    #region Requests
    /// <summary>
    /// Answers one request: JSON, a file, or an error {"Error"} with its status.
    /// </summary>
    private static void handle(HttpListenerContext context)
    {
      HttpListenerRequest request = context.Request;
      HttpListenerResponse response = context.Response;
      try
      {
        string path = request.RawUrl.Split('?')[0];
        int api = path.IndexOf(ApiPrefix, StringComparison.Ordinal);
        if (api < 0)
        {
          throw new HttpError(404, "not an API path: " + path);
        }
        string[] route = path.Substring(api + ApiPrefix.Length).Split('/')
                             .Select(s => Uri.UnescapeDataString(s.Replace('+', ' '))).ToArray();
        string userID = request.QueryString["userID"];
        string method = request.HttpMethod;

        if (method == "POST" && route.Length == 1 && (route[0] == "token" || route[0] == "status"))
        {
          string body;
          using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
          {
            body = reader.ReadToEnd();
          }
          record(route[0] == "token" ? "token.pem" : "status.json", body);
          if (route[0] == "token")
          {
            reply(response, new JObject { { "Token", issueToken(body) } });
          }
          else
          {
            checkToken(userID);
            parse(body, "status");
            reply(response, new JObject());
          }
        }
        else if (method != "GET")
        {
          throw new HttpError(405, method + " " + path);
        }
        else if (route.Length == 1 && route[0] == "system")
        {
          reply(response, system());
        }
        else if (route.Length == 1 && route[0] == "profiles")
        {
          checkToken(userID);
          reply(response, profileList());
        }
        else if (route.Length == 2 && route[0] == "profile")
        {
          reply(response, new JObject { { "Profile", profile(route[1]) } });
        }
        else if (route.Length == 1 && route[0] == "algorithms")
        {
          checkToken(userID);
          reply(response, algorithmList());
        }
        else if (route.Length == 2 && route[0] == "algorithm")
        {
          replyFile(response, Path.Combine(DataFolder, "algorithms", fileName(route[1]) + ".ndp"));
        }
        else if (route.Length == 1 && route[0] == "software")
        {
          reply(response, software(request.QueryString["platform"], request.QueryString["version"], request.Headers["Host"]));
        }
        else if (route.Length == 2 && route[0] == "software")
        {
          replyFile(response, Path.Combine(DataFolder, "software", fileName(route[1])));
        }
        else
        {
          throw new HttpError(404, "no such resource: " + method + " " + path);
        }
      }
      catch (Exception e)
      {
        HttpError error = e as HttpError ?? new HttpError(500, e.Message);
        try
        {
          response.StatusCode = error.Status;
          reply(response, new JObject { { "Error", error.Message } });
        }
        catch
        {
          // the client went away
        }
      }
    }

    /// <summary>
    /// Writes a POST body to posted/NNNN-kind.
    /// </summary>
    private static void record(string kind, string body)
    {
      lock (PostedLock)
      {
        string folder = Path.Combine(DataFolder, "posted");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, (++PostedCount).ToString("D4") + "-" + kind), body);
      }
    }

    /// <summary>
    /// The session token of a PEM certificate: the hex SHA-256 of its DER.
    /// </summary>
    private static string issueToken(string pem)
    {
      Match match = Regex.Match(pem ?? string.Empty, "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
      byte[] der;
      try
      {
        der = Convert.FromBase64String(match.Groups[1].Value.Trim());
        if (der.Length == 0)
        {
          throw new FormatException("no CERTIFICATE block");
        }
        new X509Certificate2(der).Dispose();
      }
      catch (Exception e)
      {
        throw new HttpError(400, "not a PEM certificate: " + e.Message);
      }
      using (SHA256 sha = SHA256.Create())
      {
        string token = string.Concat(sha.ComputeHash(der).Select(b => b.ToString("x2")));
        Tokens[token] = true;
        return token;
      }
    }

    private static void checkToken(string userID)
    {
      if (string.IsNullOrEmpty(userID) || !Tokens.ContainsKey(userID))
      {
        throw new HttpError(401, "unknown userID");
      }
    }

    /// <summary>
    /// A file name taken from the path, which must not leave its folder.
    /// </summary>
    private static string fileName(string name)
    {
      if (name.Length == 0 || name.StartsWith(".") || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
      {
        throw new HttpError(404, "bad name: " + name);
      }
      return name;
    }

    private static void reply(HttpListenerResponse response, JToken json)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
      response.ContentType = "application/json; charset=utf-8";
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
      response.Close();
    }

    private static void replyFile(HttpListenerResponse response, string path)
    {
      if (!File.Exists(path))
      {
        throw new HttpError(404, "no such file: " + Path.GetFileName(path));
      }
      byte[] bytes = File.ReadAllBytes(path);
      response.ContentType = "application/octet-stream";
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
      response.Close();
    }
    #endregion

    #region Data Folder
    /// <summary>
    /// system.json with the IDs of the profiles and algorithms present and the time of the newest change.
    /// </summary>
    private static JObject system()
    {
      string file = Path.Combine(DataFolder, "system.json");
      if (!File.Exists(file))
      {
        throw new HttpError(404, "no system.json");
      }
      JObject system = (JObject)parse(File.ReadAllText(file), "system.json");
      if (system["CertificateIDs"] == null)
      {
        system["CertificateIDs"] = new JArray();
      }
      system["ProfileIDs"] = new JArray(profiles().Select(p => p.Key));
      system["AlgorithmIDs"] = new JArray(algorithms());
      system["LastUpdateUTC"] = format(new[] { file, subFolder("profiles"), subFolder("algorithms") }
                                       .Where(p => p != null).Select(lastWrite).Max());
      return system;
    }

    /// <summary>
    /// {"Profiles": [{"ID", "LastUpdateUTC"}] or null, "LastUpdateUTC": the newest change of the profiles}
    /// </summary>
    private static JObject profileList()
    {
      string folder = subFolder("profiles");
      if (folder == null)
      {
        return new JObject { { "Profiles", null }, { "LastUpdateUTC", null } };
      }
      List<KeyValuePair<string, JObject>> list = profiles();
      DateTime last = list.Select(p => DateTime.Parse((string)p.Value["LastUpdateUTC"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal))
                          .Concat(new[] { lastWrite(folder) }).Max();
      return new JObject
      {
        { "Profiles", new JArray(list.Select(p => new JObject { { "ID", p.Key }, { "LastUpdateUTC", p.Value["LastUpdateUTC"] } })) },
        { "LastUpdateUTC", format(last) }
      };
    }

    private static JObject profile(string id)
    {
      foreach (KeyValuePair<string, JObject> profile in profiles())
      {
        if (profile.Key == id)
        {
          return profile.Value;
        }
      }
      throw new HttpError(404, "no profile " + id);
    }

    /// <summary>
    /// The profiles of profiles/*.json by ID, each with its ID and its LastUpdateUTC in UTC.
    /// </summary>
    private static List<KeyValuePair<string, JObject>> profiles()
    {
      List<KeyValuePair<string, JObject>> list = new List<KeyValuePair<string, JObject>>();
      string folder = subFolder("profiles");
      foreach (string file in folder == null ? Enumerable.Empty<string>() : Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
      {
        JObject profile = (JObject)parse(File.ReadAllText(file), Path.GetFileName(file));
        string id = (string)profile["ID"] ?? Path.GetFileNameWithoutExtension(file);
        string given = (string)profile["LastUpdateUTC"];
        profile["ID"] = id;
        profile["LastUpdateUTC"] = format(given == null ? lastWrite(file)
          : DateTime.Parse(given, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
        list.Add(new KeyValuePair<string, JObject>(id, profile));
      }
      return list;
    }

    /// <summary>
    /// {"Algorithms": [id] or null, "LastUpdateUTC": the newest change of the packages}
    /// </summary>
    private static JObject algorithmList()
    {
      string folder = subFolder("algorithms");
      if (folder == null)
      {
        return new JObject { { "Algorithms", null }, { "LastUpdateUTC", null } };
      }
      return new JObject { { "Algorithms", new JArray(algorithms()) }, { "LastUpdateUTC", format(lastWrite(folder)) } };
    }

    private static IEnumerable<string> algorithms()
    {
      string folder = subFolder("algorithms");
      return folder == null ? new string[0]
        : Directory.GetFiles(folder, "*.ndp").Select(Path.GetFileNameWithoutExtension).OrderBy(f => f, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// {"Software": [entries of software.json for this platform, newer than version]}, each with its sha256 and URLList.
    /// </summary>
    private static JObject software(string platform, string version, string host)
    {
      string file = Path.Combine(DataFolder, "software.json");
      JArray all = File.Exists(file) ? (JArray)parse(File.ReadAllText(file), "software.json") : new JArray();
      Version current;
      Version.TryParse(version ?? string.Empty, out current);
      JArray list = new JArray();
      foreach (JObject entry in all.OfType<JObject>())
      {
        string entryPlatform = (string)entry["Platform"];
        Version entryVersion;
        if ((entryPlatform != null && platform != null && !entryPlatform.Equals(platform, StringComparison.OrdinalIgnoreCase))
          || (current != null && Version.TryParse((string)entry["Buddy"]?["Version"] ?? string.Empty, out entryVersion) && entryVersion <= current))
        {
          continue;
        }
        string installer = Path.Combine(DataFolder, "software", (string)entry["Filename"] ?? string.Empty);
        if (File.Exists(installer))
        {
          if (entry["sha256"] == null)
          {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(installer))
            {
              entry["sha256"] = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
          }
          if (entry["URLList"] == null)
          {
            entry["URLList"] = new JArray(new JObject { { "URL", "http://" + host + ApiPrefix + "software" }, { "VPN", true } });
          }
        }
        list.Add(entry);
      }
      return new JObject { { "Software", list } };
    }

    /// <returns>the full path of a sub-folder of the data folder, or null when there is none.</returns>
    private static string subFolder(string name)
    {
      string path = Path.Combine(DataFolder, name);
      return Directory.Exists(path) ? path : null;
    }

    /// <summary>
    /// The newest write time of a file, or of a folder and the files in it (a removed file changes its folder).
    /// </summary>
    private static DateTime lastWrite(string path)
    {
      DateTime last = Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);
      return Directory.Exists(path) ? Directory.GetFiles(path).Select(File.GetLastWriteTimeUtc).Concat(new[] { last }).Max() : last;
    }

    /// <summary>
    /// A UTC time in whole seconds: the client reads the lists' times through JValue.ToString, which drops the fraction.
    /// </summary>
    private static string format(DateTime utc)
    {
      return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses JSON keeping dates as written; bad JSON is the sender's fault (400) or the data folder's (500).
    /// </summary>
    private static JToken parse(string json, string what)
    {
      try
      {
        using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
        {
          return JToken.ReadFrom(reader);
        }
      }
      catch (JsonException e)
      {
        throw new HttpError(what == "status" ? 400 : 500, what + ": " + e.Message);
      }
    }
    #endregion
  }
}
