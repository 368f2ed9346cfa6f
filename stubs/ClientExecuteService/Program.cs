// Stand-in for the product's local client-execute service on http://127.0.0.1:9988/. It answers
// the actions ClientExecuteUtilsClass and the shell extension call, from ClientExecuteService.cfg
// beside it, and prints one line for each request it serves; system:startBrowserClient prints the
// page the browser client would open instead of opening it.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace ClientExecuteService
{
    public class Program
    {
        static Hashtable settings = new Hashtable();
        static Hashtable ids = new Hashtable();

        public static void Main(string[] args)
        {
            string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientExecuteService.cfg");
            foreach (string line in File.ReadAllLines(settingsPath, Encoding.UTF8)) {
                int pos = line.IndexOf('=');
                if (!line.StartsWith("#") && pos > 0) {
                    settings[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:9988/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:9988/");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                string reply;
                try {
                    reply = answer(context.Request.Url.AbsolutePath.TrimStart('/'), readParameters(context.Request));
                }
                catch (Exception ex) {
                    reply = "status=error\nerrorText=" + ex.Message.Replace("=", ":") + "\n";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Reads the query's "p=key||value" entries; "key[]" entries collect into a String[].
        /// </summary>
        static Hashtable readParameters(HttpListenerRequest request)
        {
            Hashtable parameter = new Hashtable();
            string[] entries = request.QueryString.GetValues("p");
            if (entries == null) {
                return parameter;
            }
            foreach (string entry in entries) {
                int pos = entry.IndexOf("||");
                string key = entry.Substring(0, pos);
                string value = entry.Substring(pos + 2);
                if (key.EndsWith("[]")) {
                    key = key.Substring(0, key.Length - 2);
                    ArrayList values = parameter.ContainsKey(key) ? new ArrayList((string[])parameter[key]) : new ArrayList();
                    values.Add(value);
                    parameter[key] = values.ToArray(typeof(string));
                }
                else {
                    parameter[key] = value;
                }
            }
            return parameter;
        }

        static string setting(string name, string fallback)
        {
            return settings.ContainsKey(name) ? (string)settings[name] : fallback;
        }

        static string answer(string action, Hashtable p)
        {
            StringBuilder reply = new StringBuilder();
            string user = (string)p["userName"];
            if (action == "system:startBrowserClient") {
                Encoding latin1 = Encoding.GetEncoding("latin1");
                string page = HttpUtility.UrlDecode(HttpUtility.UrlDecode((string)p["callUrl"], latin1), latin1);
                Console.WriteLine("browser client: " + setting("ssoPortalUrl", "") + page + " (" + p["width"] + "x" + p["height"] + ", \"" + p["title"] + "\", " + user + ")");
                return "status=ok\n";
            }
            Console.WriteLine(action + " " + describe(p));
            if (action == "getSSOPortalUrl") {
                reply.Append("ssoPortalUrl=" + setting("ssoPortalUrl", "") + "\n");
            }
            else if (action == "system:isConnected") {
                reply.Append("isConnected=" + setting("isConnected." + user, "true") + "\n");
            }
            else if (action == "system:getText") {
                foreach (string key in (string[])p["textKeys"]) {
                    reply.Append("texts[]=" + setting("text." + key, key) + "\n");
                }
            }
            else if (action == "system:hasParameterAccessIdentifiers") {
                string granted = "," + setting("grant." + user, "") + "," + setting("grant.*", "") + ",";
                string add = "";
                reply.Append("hasIdentifiers=");
                foreach (string ident in ((string)p["identifiers"]).Split(',')) {
                    reply.Append(add + (granted.IndexOf("," + ident.Trim() + ",") >= 0 ? "true" : "false"));
                    add = ",";
                }
                reply.Append("\n");
            }
            else if (action == "object:hasMount") {
                bool hasMount = File.Exists(Path.Combine((string)p["mountTo"], ".$CONN_INFO$.$$$"));
                reply.Append("hasMount=" + (hasMount ? "true" : "false") + "\n");
            }
            else if (action == "object:getIdsFromFullPath") {
                string fullPath = Path.GetFullPath((string)p["fullPath"]);
                if (!File.Exists(fullPath) && !Directory.Exists(fullPath)) {
                    return "status=error\nerrorText=no such object: " + fullPath + "\n";
                }
                reply.Append("objectId=" + idOf(fullPath) + "\n");
                reply.Append("folderId=" + idOf(Path.GetDirectoryName(fullPath) ?? fullPath) + "\n");
            }
            else {
                return "status=error\nerrorText=unknown action: " + action + "\n";
            }
            return reply.ToString();
        }

        static string idOf(string path)
        {
            lock (ids) {
                if (!ids.ContainsKey(path)) {
                    ids[path] = "" + (1000 + ids.Count);
                }
                return (string)ids[path];
            }
        }

        static string describe(Hashtable p)
        {
            StringBuilder text = new StringBuilder();
            foreach (DictionaryEntry entry in p) {
                object value = entry.Value is string[] ? "[" + string.Join(",", (string[])entry.Value) + "]" : entry.Value;
                text.Append(" " + entry.Key + "=" + value);
            }
            return text.ToString().Trim();
        }
    }
}
