/*
 * Sends actions to a local HTTP service on port 9988 of the loopback address and turns its
 * plain-text replies into Hashtables. Each request is a GET whose URL path is the action and whose
 * query holds entries named p: key||value for a string, and key[]||value for each element of a
 * string array. Reply lines of the form name=value become table entries, names ending in [] gather
 * into string arrays, and a missing status becomes ok; any exception instead yields status error
 * with errorText. The browser-start methods build on this: they look up a portal URL once per
 * instance, then ask the service to open a page. Static helpers supply the per-user data folder,
 * logging and the user name.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections;
using Microsoft.Win32;
using System.Web;
using System.Threading;
using System.Diagnostics;

namespace velrito.winclient.ClientExecuteUtils
{
    /// <summary>
    /// Each instance reads the install path at construction and caches the portal URL after a
    /// successful lookup, so later browser starts on the same instance skip that lookup.
    /// </summary>
    public class ClientExecuteUtilsClass
    {
        /// <summary>
        /// Null until getSSOPortalUrl returns a value; while it is null, every
        /// startWindowsBrowserClient call repeats the lookup.
        /// </summary>
        private string ssoPortalUrl;
        /// <summary>
        /// Set by init from the registry; stays null if the key or value cannot be read.
        /// </summary>
        private string installPath;
        /// <summary>
        /// Request timeout in milliseconds for callClientExecuteFunction; -1 keeps the
        /// HttpWebRequest default. callClientExecuteWithStatusWindow does not use it.
        /// </summary>
        public int timeout = -1;

        /// <summary>
        /// A registry failure shows a message box but does not stop construction.
        /// </summary>
        public ClientExecuteUtilsClass()
        {
            init();
        }        

        /// <summary>
        /// Always writes to the console; the message is appended to the log file only while
        /// ClientExecuteUtilsLog.cfg exists in the data folder, so that file switches file logging
        /// on and off.
        /// </summary>
        public static void log(string msg)
        {
            Console.WriteLine(msg);
            string appPath = getAppPath();
            if (System.IO.File.Exists(appPath + "\\ClientExecuteUtilsLog.cfg"))
            {
                // OpenWrite creates the file if needed but starts at offset 0, hence the seek to
                // the end so that messages are appended.
                FileStream file = System.IO.File.OpenWrite(appPath + "\\ClientExecuteUtils.log");
                file.Seek(file.Length, SeekOrigin.Begin);
                // ASCII encoding writes any non-ASCII character as '?'.
                ASCIIEncoding asen = new ASCIIEncoding();
                byte[] bytes = asen.GetBytes(msg+"\n");
                file.Write(bytes, 0, bytes.Length);
                file.Close();
            }
        }

        /// <summary>
        /// Same as the three-argument form with noTimeout false, so the timeout field applies.
        /// </summary>
        public Hashtable callClientExecuteFunction(Hashtable parameter, String action)
        {
            return callClientExecuteFunction(parameter, action, false);
        }

        public Hashtable callClientExecuteFunction(Hashtable parameter, String action, Boolean noTimeout)
        {
            Hashtable resultParameter = new Hashtable();
            try
            {
                ICollection keys = parameter.Keys;
                IEnumerator enumerator = keys.GetEnumerator();
                // Start time in milliseconds, subtracted from time_after to log how long the
                // request took.
                long time_before = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond); 
                String url;

                url = "http://127.0.0.1:9988/" + action;
                ClientExecuteUtilsClass.log("url: " + url);
                // The delimiter is '?' before the first entry and '&' after it.
                String delimeter = "?";
                while (enumerator.MoveNext())
                {
                    String key = (String)enumerator.Current;
                    Object parameterValue = parameter[key];

                    if (parameterValue is String)
                    {
                        String value = (String)parameter[key];
                        // Only '&', '#' and '=' in a value are escaped, so an already encoded value
                        // such as the page goes out unchanged. The same key may repeat, since
                        // every pair is sent as its own "p" entry.
                        url = url + delimeter + "p=" + key + "||" + escapeValue(value);
                        delimeter = "&";
                    }
                    else
                    {
                        // Any value that is not a string is cast to a string array; another type,
                        // or null, throws and ends in the error result.
                        String[] values = (String[])parameter[key];
                        foreach (String value in values)
                        {
                            url = url + delimeter + "p=" + key + "[]||" + escapeValue(value);
                            delimeter = "&";
                        }
                    }
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // For HttpWebRequest, Timeout -1 means wait indefinitely.
                if (noTimeout)
                {
                    request.Timeout = -1;
                }
                else if (timeout != -1) {
                    request.Timeout = timeout;
                }
                 
                HttpWebResponse response = null;
                try {
                  response = (HttpWebResponse)request.GetResponse();
                }
                catch (Exception e)
                {
                    // Marks a failure to connect or to get a reply, as opposed to a parsing error.
                    // GetResponse also throws on HTTP error statuses, so those land here too. The
                    // rethrow lets the outer catch add status and errorText beside this flag.
                    resultParameter.Add("connectionError", "true");
                    throw (e);
                }
                Stream stream = response.GetResponseStream();
                // The reply is decoded as UTF-8 unless a byte order mark says otherwise.
                StreamReader reader = new StreamReader(stream, Encoding.UTF8, true);
                String content = reader.ReadToEnd();
                response.Close();
                reader.Close();

                // XML
                if (content.StartsWith("<?xml"))
                {
                    // An XML reply is handed back whole under xml, and no status entry is added.
                    resultParameter.Add("xml", content);
                } 
                else {
                    // Lines are split on '\n' only, so a preceding '\r' stays in the value.
                    String[] lines = content.Split('\n');
                    if (lines != null)
                    {
                        foreach (String line in lines)
                        {
                            String[] parameters = line.Split('=');
                            // Only lines with exactly one '=' are used; empty lines and values
                            // that contain '=' are skipped. Example: ids[]=1, ids[]=2 and name=x
                            // give ids = {"1","2"} and name = "x".
                            if (parameters.Length == 2)
                            {
                                String parameterName = parameters[0];
                                String parameterValue = parameters[1];
                                if (parameterName.EndsWith("[]"))
                                {
                                    parameterName = parameterName.Substring(0, parameterName.Length - 2);
                                    String[] values = new String[1];
                                    // Each further element copies the array into one a slot longer
                                    // and replaces the entry, so the elements keep their reply
                                    // order.
                                    if (resultParameter.ContainsKey(parameterName))
                                    {
                                        values = (String[])resultParameter[parameterName];
                                        String[] newArray = new String[values.Length + 1];
                                        for (int i = 0; (i < newArray.Length - 1); i++)
                                        {
                                            newArray[i] = values[i];
                                        }
                                        values = newArray;
                                        resultParameter.Remove(parameterName);
                                    }
                                    values[values.Length - 1] = parameterValue;
                                    resultParameter.Add(parameterName, values);
                                }
                                else
                                {
                                    // A plain name that appears twice in the reply makes
                                    // Hashtable.Add throw.
                                    resultParameter.Add(parameterName, parameterValue);
                                }
                            }
                        }
                    }

                    // A text reply without a status line counts as ok.
                    if (!resultParameter.ContainsKey("status"))
                    {
                        resultParameter.Add("status", "ok");
                    }
                }
                long time_after = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                log("Time for request: "+(time_after - time_before));
                return resultParameter;
            }
            catch (Exception ex)
            {
                // Failures return a table instead of throwing; errorText carries the exception
                // message.
                Console.WriteLine(ex.StackTrace);
                resultParameter.Add("status", "error");
                resultParameter.Add("errorText", "" + ex.Message);
                return resultParameter;
            }
        }

        private void init()
        {
            try
            {
                // The key is opened read-only; if it is missing the result is null, GetValue
                // throws and the catch shows the message.
                RegistryKey pathKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\velrito\\galraVex", false);
                installPath = (String)pathKey.GetValue("InstallPath");	
                pathKey.Close();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Registry-Key not found: InstallPath");
            }
        }

        /// <summary>
        /// Uses the same request format as callClientExecuteFunction but sets no timeout and logs
        /// no timing. The body is always parsed as name=value lines, even when it is XML, and
        /// status ok is added when absent.
        /// </summary>
        public Hashtable callClientExecuteWithStatusWindow(Hashtable parameter, String action)
        {
            Hashtable resultParameter = new Hashtable();
            try
            {
                ICollection keys = parameter.Keys;
                IEnumerator enumerator = keys.GetEnumerator();

                String url;

                url = "http://127.0.0.1:9988/" + action;
                String delimeter = "?";
                while (enumerator.MoveNext())
                {
                    String key = (String)enumerator.Current;
                    Object parameterValue = parameter[key];

                    if (parameterValue is String)
                    {
                        String value = (String)parameter[key];
                        url = url + delimeter + "p=" + key + "||" + escapeValue(value);
                        delimeter = "&";
                    }
                    else
                    {
                        String[] values = (String[])parameter[key];
                        foreach (String value in values)
                        {
                            url = url + delimeter + "p=" + key + "[]||" + escapeValue(value);
                            delimeter = "&";
                        }
                    }
                }
                StringBuilder buffer = new StringBuilder();
                byte[] byteBuffer = new byte[1024];
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                HttpWebResponse response = null;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (Exception e)
                {
                    resultParameter.Add("connectionError", "true");
                    throw (e);
                }
                Stream stream = response.GetResponseStream();
                // One decoder for all blocks, so a character split between two blocks stays whole.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // Sized with GetMaxCharCount, the upper bound on the characters that one 1024-byte
                // block can decode to.
                char[] charBuffer = new char[Encoding.UTF8.GetMaxCharCount(byteBuffer.Length)];

                int bytetaken = -1;
                string byteGrabbed;
                while (true)
                {
                    bytetaken = -1;
                    try
                    {
                        Console.WriteLine("reading...");
                        // The body is read in 1024-byte blocks until Read returns 0; a
                        // WebException during a read makes the whole call an error result.
                        bytetaken = stream.Read(byteBuffer, 0, byteBuffer.Length);
                        Console.WriteLine("read: "+bytetaken);
                    }
                    catch (WebException e)
                    {
                        throw (e);
                    }
                    if (bytetaken > 0) {
                        // The reply is UTF-8, as in callClientExecuteFunction.
                        byteGrabbed = new String(charBuffer, 0, decoder.GetChars(byteBuffer, 0, bytetaken, charBuffer, 0));
                        buffer.Append(byteGrabbed);
                    } 
                    else if (bytetaken <= 0) 
                    {
                        break;
                    }
                }                
                stream.Close();
                response.Close();

                // Parsed by the same rules as text replies in callClientExecuteFunction.
                String[] lines = (buffer.ToString()).Split('\n');
                if (lines != null)
                {
                    foreach (String line in lines)
                    {
                        String[] parameters = line.Split('=');
                        if (parameters.Length == 2)
                        {
                            String parameterName = parameters[0];
                            String parameterValue = parameters[1];
                            if (parameterName.EndsWith("[]"))
                            {
                                parameterName = parameterName.Substring(0, parameterName.Length - 2);
                                String[] values = new String[1];
                                if (resultParameter.ContainsKey(parameterName))
                                {
                                    values = (String[])resultParameter[parameterName];
                                    String[] newArray = new String[values.Length + 1];
                                    for (int i = 0; (i < newArray.Length - 1); i++)
                                    {
                                        newArray[i] = values[i];
                                    }
                                    values = newArray;
                                    resultParameter.Remove(parameterName);
                                }
                                values[values.Length - 1] = parameterValue;
                                resultParameter.Add(parameterName, values);
                            }
                            else
                            {
                                resultParameter.Add(parameterName, parameterValue);
                            }
                        }
                    }
                }
                if (!resultParameter.ContainsKey("status"))
                {
                    resultParameter.Add("status", "ok");
                }
                return resultParameter;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                resultParameter.Add("status", "error");
                resultParameter.Add("errorText", "" + ex.Message);
                return resultParameter;
            }
        }

        /*
        * Call Client-Execute-Function to open a regular page i.e. a printpage
        */
        public Hashtable startWindowsBrowserClientWithIdentifier(String identifier, String userName, int width, int height, String title)
        {
            // The identifier is placed into the executeAction.do page as is;
            // startWindowsBrowserClient then encodes the whole page.
            return startWindowsBrowserClient("executeAction.do?parameterIdentifier=" + identifier, userName, width, height, title);
        }

        /*
        * Call Client-Execute-Function to open a regular page i.e. a printpage
        */
        public Hashtable startWindowsBrowserClientWithIdentifier(String identifier, String fullPath, String userName, int width, int height, String title)
        {
            // Root name of the path, for example C:\ for C:\docs\a.pdf, sent as mountTo together
            // with the full path.
            DirectoryInfo fInfo = new DirectoryInfo(fullPath);
            String mountTo = fInfo.Root.Name;
            Hashtable action_parameter = new Hashtable();
            action_parameter.Add("fullPath", fullPath);
            action_parameter.Add("mountTo", mountTo);
            // The service resolves the path to object and folder ids; when the status is not ok,
            // its table goes back to the caller unchanged.
            Hashtable resultParameter2 = callClientExecuteFunction(action_parameter, "object:getIdsFromFullPath");

            if (((string)resultParameter2["status"]).Equals("ok"))
            {
                string objectId = (string)resultParameter2["objectId"];
                string folderId = (string)resultParameter2["folderId"];
                // The ids are added as further p entries inside the page string, so they pass
                // through the page encoding in startWindowsBrowserClient.
                return startWindowsBrowserClient("executeAction.do?parameterIdentifier=" + identifier + "&p=objectIds||" + objectId + "&p=folderId||" + folderId, userName, width, height, title);
            }
            else
            {
               return resultParameter2; 
            }
        }

        public static String getAppPath()
        {
            // The current user's roaming application data folder plus a fixed subfolder, created
            // on first use; log and getUserName both depend on it.
            String appPath = System.IO.Path.Combine( 
                Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),"velrito core");
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }
            return appPath;
        }

        /// <summary>
        /// First makes sure the portal URL is known, then asks the service to open the page in a
        /// window with the given width, height and title.
        /// </summary>
        public Hashtable startWindowsBrowserClient(String page, String userName, int width, int height, String title)
        {            
            Hashtable result = new Hashtable();
            if (ssoPortalUrl == null)
            {
                // first query ssoPortal Url (once)
                Hashtable parameter = new Hashtable();
                parameter.Add("userName", userName);
                result = callClientExecuteFunction(parameter, "getSSOPortalUrl");
                // Null if the reply has no ssoPortalUrl, so the lookup runs again on the next
                // call.
                ssoPortalUrl = (String)result["ssoPortalUrl"];
            }
            else
            {
                result.Add("status", "ok");
            }                       
            // A failed lookup skips the browser start, and the lookup table with its errorText is
            // returned.
            if (result==null || ((String)result["status"]).Equals("ok"))
            {
                // The page is encoded three times with Latin-1. Example: a b&c becomes a+b%26c,
                // then a%2bb%2526c, then a%252bb%252526c.
                page = encode(page);
                page = encode(page);
                page = encode(page);
                Hashtable parameter = new Hashtable();
                parameter.Add("callUrl", page);
                // Width and height are sent as decimal strings.
                parameter.Add("width", "" + width);
                parameter.Add("height", "" + height);
                parameter.Add("title", title);
                parameter.Add("userName", userName);
                // The caller sees the outcome of the portal URL lookup, unless starting the
                // browser fails; then that failure is returned.
                Hashtable startResult = callClientExecuteFunction(parameter, "system:startBrowserClient");
                if (!"ok".Equals(startResult["status"]))
                {
                    return startResult;
                }
            }
            return result;
        }
        
        public String getInstallPath()
        {
            return installPath;
        }

        /// <summary>
        /// Escapes the characters that would split or cut the query.
        /// </summary>
        private static String escapeValue(String value)
        {
            // Concatenating with "" turns null into an empty string. Example: a=b&c becomes
            // a%3Db%26c.
            return ("" + value).Replace("&", "%26").Replace("#", "%23").Replace("=", "%3D");
        }

        public String encode(String s)
        {
            // HttpUtility.UrlEncode writes a space as + and other bytes as lowercase %xx of their
            // Latin-1 code, so é becomes %e9; characters outside Latin-1 cannot be represented.
            return HttpUtility.UrlEncode(s, Encoding.GetEncoding("latin1"));
        }

	public String encodeAsUTF8(String s)
	{
		// Works like encode but uses UTF-8 bytes, so é becomes %c3%a9.
		return HttpUtility.UrlEncode(s, Encoding.UTF8);
	}

	/// <summary>
	/// Prefers the name stored in the .winclient.user file in the data folder, with surrounding
	/// whitespace and all line breaks removed. Any error while reading is ignored. If the file is
	/// absent or unreadable, the Windows user name is returned; an empty file gives an empty
	/// string, not the Windows name.
	/// </summary>
	public static String getUserName()
	{
        String myPath = getAppPath();
        String userPath = myPath + @"\.winclient.user";
        String userName = null;
        try {
            FileInfo fInfo = new FileInfo(userPath);
            if (fInfo.Exists)
            {
                StreamReader userFile = new StreamReader(userPath);
                userName = userFile.ReadToEnd();
                userName = userName.Trim();
                userName = userName.Replace("\r","");
                userName = userName.Replace("\n", "");
                userFile.Close();
            }
        } catch (Exception ex) {
        }
        if (userName != null)
        {
            return userName;
        }

        return System.Windows.Forms.SystemInformation.UserName;
    }
	}

}
