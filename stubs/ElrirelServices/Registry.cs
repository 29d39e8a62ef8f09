// Stand-in for the ELRIREL registry's web services, for running eNICQ here: the registry cannot be reached from
// this machine. HTTP and JSON on HttpListener at 127.0.0.1. The registry's content (code lists, fields, versions,
// test centers) is the data folder beside it; the work is real: the services list names this stand-in's own URLs,
// Version works out the caller's updates, Record and Error Submission keep what they get. It holds no licence
// keys and makes none, so every call carrying a token made with a center's licence key is refused (403).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElrirelServicesStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var registry = new Registry();
            registry.Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("ELRIREL services stand-in: services list at " + registry.ServicesUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class Registry
    {
        private static readonly string[] Lists =
        {
            "Application Error Messages", "Transfer Codes", "Birth Defect Codes", "Surgery Codes", "Bacterial Pathogens", "Congenital Infections",
            "Country", "States", "Fields", "ValueSets", "FieldRelationships", "Infant Error Messages"
        };
        private static readonly string[] LicenceKeyed = { "Center", "Add Center", "Install Type", "Login Type" };
        private static readonly string[] Others = { "Version", "Record", "Error Submission", "Test Centers", "SqlSchema" };

        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string _dataFolder;
        private HttpListener _listener;

        public Registry(string dataFolder = null)
        {
            _dataFolder = dataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        }

        public int Port { get; private set; }
        public string ServicesUrl => "http://127.0.0.1:" + Port + "/";

        /// <summary>The bodies of the records and error reports submitted.</summary>
        public List<string> Records { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();

        /// <summary>Listens on 127.0.0.1 at port; 0 takes a free port.</summary>
        public void Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(ServicesUrl);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Answer(context));
                    }
                }
                catch (Exception) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private static string UrlName(string serviceName) => serviceName.Replace(" ", "");

        private void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath.Trim('/');
            bool post = context.Request.HttpMethod == "POST";
            string service = Lists.Concat(LicenceKeyed).Concat(Others).FirstOrDefault(s => UrlName(s).Equals(path, StringComparison.OrdinalIgnoreCase));
            int status = 200;
            string answer;

            if (path == "")
            {
                answer = _json.Serialize(Lists.Concat(LicenceKeyed).Concat(Others).Select(s => new { ServiceName = s, ServiceUrl = ServicesUrl + UrlName(s) }));
            }
            else if (service == null)
            {
                status = 404;
                answer = "No service at /" + path;
            }
            else if (LicenceKeyed.Contains(service) || service == "SqlSchema" && post)
            {
                status = 403;
                answer = "The registry stand-in holds no licence keys: the token cannot be accepted.";
            }
            else if (Lists.Contains(service) || service == "Test Centers")
            {
                answer = File.ReadAllText(Path.Combine(_dataFolder, UrlName(service) + ".json"));
            }
            else if (service == "Version")
            {
                answer = _json.Serialize(post ? Version(_json.Deserialize<Dictionary<string, string>>(body)) : new object[0]);
            }
            else if (service == "SqlSchema")
            {
                answer = "[]";
            }
            else
            {
                lock (Records)
                {
                    (service == "Record" ? Records : Errors).Add(body);
                }
                answer = _json.Serialize(new { Message = service + " received", Reason = "", ElrirelErrNumner = 0 });
            }

            Console.WriteLine(context.Request.HttpMethod + " /" + path + " -> " + status);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // An update is available below the latest version, required below the required one (from its date on).
        private IEnumerable<object> Version(Dictionary<string, string> request)
        {
            var caller = new System.Version(request["VersionNumber"]);
            return _json.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(_dataFolder, "Version.json")))
                .Where(v => v["ApplicationName"] == request["ApplicationName"])
                .Select(v => new
                {
                    ApplicationName = v["ApplicationName"],
                    DateRequired = DateTime.Parse(v["DateRequired"]),
                    UpdateRequired = caller < new System.Version(v["RequiredVersion"]),
                    UpdateAvailable = caller < new System.Version(v["LatestVersion"])
                });
        }
    }
}
