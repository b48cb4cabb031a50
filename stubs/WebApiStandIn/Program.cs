// Stand-in for api.weixin.qq.com (access tokens, subscribe messages) and the parcel-tracking API
// (wuliu.market.alicloudapi.com/kdi), which cannot be reached from here. An HTTP server on 127.0.0.1 that answers from
// the records file named on its command line: {"apps": [{"appid", "secret"}], "parcels": [{"number", "type", "signed",
// "list": [{"time", "status"}]}]}. Usage: WebApiStandIn.exe records.json [http://127.0.0.1:18601/]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebApiStandIn
{
    class Program
    {
        private static readonly HashSet<string> tokens = new HashSet<string>();
        private static int messages;

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:18601/");
            listener.Start();
            Console.WriteLine("listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                int status = 200;
                JObject answer;
                try
                {
                    JObject records = JObject.Parse(File.ReadAllText(args[0]));
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    switch (request.Url.AbsolutePath)
                    {
                        case "/cgi-bin/token":
                            // Only appid and secret are checked here; the real token endpoint also
                            // requires grant_type=client_credential.
                            answer = Token(records, request.QueryString["appid"], request.QueryString["secret"]);
                            break;
                        case "/cgi-bin/message/subscribe/send":
                            answer = Subscribe(request.QueryString["access_token"], body);
                            break;
                        case "/kdi":
                            // Any header starting with "APPCODE " is accepted, whatever the code;
                            // the real API rejects a wrong app code.
                            status = (request.Headers["Authorization"] ?? string.Empty).StartsWith("APPCODE ") ? 200 : 401;
                            answer = status == 401 ? new JObject { ["msg"] = "Unauthorized" } : Track(records, request.QueryString["no"]);
                            break;
                        default:
                            status = 404;
                            answer = new JObject { ["errcode"] = 404, ["errmsg"] = "not found" };
                            break;
                    }
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = new JObject { ["errmsg"] = ex.Message };
                }
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status + " " + answer.ToString(Formatting.None));
                byte[] data = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private static JObject Token(JObject records, string appId, string secret)
        {
            JToken app = (records["apps"] ?? new JArray()).FirstOrDefault(a => (string)a["appid"] == appId);
            if (app == null)
            {
                return new JObject { ["errcode"] = 40013, ["errmsg"] = "invalid appid" };
            }
            if ((string)app["secret"] != secret)
            {
                return new JObject { ["errcode"] = 40125, ["errmsg"] = "invalid appsecret" };
            }
            string token = Guid.NewGuid().ToString("N");
            // Tokens stay valid for the life of this process, even though expires_in says 7200;
            // real tokens expire after that many seconds.
            tokens.Add(token);
            return new JObject { ["access_token"] = token, ["expires_in"] = 7200 };
        }

        private static JObject Subscribe(string accessToken, string body)
        {
            if (accessToken == null || !tokens.Contains(accessToken))
            {
                return new JObject { ["errcode"] = 40001, ["errmsg"] = "invalid credential, access_token is invalid or not latest" };
            }
            JObject message = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)message["touser"]) || string.IsNullOrEmpty((string)message["template_id"]))
            {
                return new JObject { ["errcode"] = 47001, ["errmsg"] = "data format error" };
            }
            return new JObject { ["errcode"] = 0, ["errmsg"] = "ok", ["msgid"] = ++messages };
        }

        // deliverystatus: 0 揽件, 1 在途中, 3 已签收; list newest first; takeTime from the first to the last event
        private static JObject Track(JObject records, string number)
        {
            JToken parcel = (records["parcels"] ?? new JArray()).FirstOrDefault(p => (string)p["number"] == number);
            if (parcel == null)
            {
                return new JObject { ["status"] = "205", ["msg"] = "没有信息", ["result"] = new JObject() };
            }
            List<JToken> list = (parcel["list"] ?? new JArray()).OrderByDescending(e => DateTime.Parse((string)e["time"], CultureInfo.InvariantCulture)).ToList();
            bool signed = (bool?)parcel["signed"] ?? false;
            TimeSpan take = list.Count == 0 ? TimeSpan.Zero
                : DateTime.Parse((string)list.First()["time"], CultureInfo.InvariantCulture) - DateTime.Parse((string)list.Last()["time"], CultureInfo.InvariantCulture);
            return new JObject
            {
                ["status"] = "0",
                ["msg"] = "ok",
                ["result"] = new JObject
                {
                    ["number"] = number,
                    ["type"] = parcel["type"],
                    ["list"] = new JArray(list),
                    ["deliverystatus"] = signed ? "3" : list.Count > 1 ? "1" : "0",
                    ["issign"] = signed ? "1" : "0",
                    ["takeTime"] = string.Format("{0}天{1}小时{2}分", take.Days, take.Hours, take.Minutes)
                }
            };
        }
    }
}
