// Stand-in of the customer-facing terminal's HTTP service at localhost:5018: a device these machines
// lack. It answers each command as the service does (CALLBACK(JSON)) and prints what the terminal would
// show or say; it draws, plays and checks nothing. A rating key is a whole number typed on its console.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace VtmService
{
    public class VtmService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private string askedEmpId; // empid of the last /askcomment, null before any
        private int? key; // the customer's key, null while waiting
        public string LastCommand; // path of the last request, and its decoded parameters below
        public NameValueCollection LastParameters;

        public void Start()
        {
            listener.Prefixes.Add("http://localhost:5018/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Key(int customerKey)
        {
            lock (sync)
            {
                key = customerKey;
            }
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string raw = context.Request.RawUrl;
                int mark = raw.IndexOf('?');
                string command = mark < 0 ? raw : raw.Substring(0, mark);
                NameValueCollection query = HttpUtility.ParseQueryString(mark < 0 ? "" : raw.Substring(mark + 1), Encoding.GetEncoding(936));
                string json = Answer(command, query);
                byte[] body = Encoding.UTF8.GetBytes(query["jsoncallback"] + "(" + json + ")");
                context.Response.ContentType = "application/javascript; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string Answer(string command, NameValueCollection query)
        {
            lock (sync)
            {
                LastCommand = command;
                LastParameters = query;
                string shown = string.Join(" ", query.AllKeys.Where(k => k != "jsoncallback").Select(k => k + "=" + query[k]));
                switch (command)
                {
                    case "/setvalue":
                        Console.WriteLine(query["clearall"] != null ? "screen cleared" : query["img"] != null ? "image shown: " + shown : query["photo"] != null ? "photo shown: " + shown : "text shown: " + shown);
                        return "{\"result\":true}";
                    case "/playsound":
                        Console.WriteLine(query["clearall"] != null ? "sound stopped" : query["code"] != null ? "sound played: " + shown : "sentence spoken: " + shown);
                        return "{\"result\":true}";
                    case "/askcomment":
                        askedEmpId = query["empid"];
                        key = null;
                        Console.WriteLine("rating asked (type the customer's key, a whole number): " + shown);
                        return "{\"result\":true}";
                    case "/getcomment":
                        if (askedEmpId == null)
                        {
                            return "{\"result\":false,\"msg\":\"ERROR_NO_ID\"}";
                        }
                        if (query["empid"] != askedEmpId)
                        {
                            return "{\"result\":false,\"msg\":\"ERROR_ID\"}";
                        }
                        if (key == null)
                        {
                            return "{\"result\":false,\"msg\":\"ERROR_WAITING\"}";
                        }
                        return "{\"result\":true,\"msg\":\"" + key + "\"}";
                    default:
                        return "{\"result\":false}";
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main()
        {
            using (var service = new VtmService())
            {
                service.Start();
                Console.WriteLine("Stand-in of the terminal's service listening on http://localhost:5018/");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    int customerKey;
                    if (int.TryParse(line.Trim(), out customerKey))
                    {
                        service.Key(customerKey);
                        Console.WriteLine("key " + customerKey);
                    }
                }
            }
        }
    }
}
