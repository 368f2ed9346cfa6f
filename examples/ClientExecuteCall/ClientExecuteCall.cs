// Example for the ClientExecuteUtils library: calls the client-execute service through a real
// ClientExecuteUtilsClass and prints what comes back.
//   ClientExecuteCall [--blocks] ACTION key=value... key[]=value...
//   ClientExecuteCall open PAGE
//   ClientExecuteCall open-id IDENTIFIER [PATH]
using System;
using System.Collections;
using velrito.winclient.ClientExecuteUtils;

namespace ClientExecuteCall
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the program prints its usage and exits with 2, which keeps a usage
            // error apart from a failed call, which exits with 1.
            if (args.Length == 0) {
                Console.Error.WriteLine("usage: ClientExecuteCall [--blocks] ACTION key=value... key[]=value... | open PAGE | open-id IDENTIFIER [PATH]");
                return 2;
            }
            ClientExecuteUtilsClass clientExecuteUtils = new ClientExecuteUtilsClass();
            string userName = ClientExecuteUtilsClass.getUserName();
            Hashtable result;
            // The open and open-id forms are taken only with exactly these argument counts. Any
            // other count falls through to the generic branch, which treats the first argument as
            // an action name.
            if (args[0] == "open" && args.Length == 2) {
                result = clientExecuteUtils.startWindowsBrowserClient(args[1], userName, 800, 600, "ClientExecuteCall");
            }
            else if (args[0] == "open-id" && args.Length == 2) {
                result = clientExecuteUtils.startWindowsBrowserClientWithIdentifier(args[1], userName, 800, 600, "ClientExecuteCall");
            }
            else if (args[0] == "open-id" && args.Length == 3) {
                result = clientExecuteUtils.startWindowsBrowserClientWithIdentifier(args[1], args[2], userName, 800, 600, "ClientExecuteCall");
            }
            else {
                // --blocks is recognized only as the very first argument. It moves the action to
                // args[1] and sends the call through the status-window variant.
                bool blocks = args[0] == "--blocks";
                int first = blocks ? 1 : 0;
                Hashtable parameter = new Hashtable();
                for (int i = first + 1; i < args.Length; i++) {
                    // The split is at the first '=', so "q=a=b" gives key q and value a=b.
                    int pos = args[i].IndexOf('=');
                    string key = args[i].Substring(0, pos);
                    string value = args[i].Substring(pos + 1);
                    // A key ending in [] collects its values into a string array. For "ids[]=1
                    // ids[]=2" the array is rebuilt on each repeat, leaving parameter["ids"] =
                    // {"1", "2"} in argument order.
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
                result = blocks
                    ? clientExecuteUtils.callClientExecuteWithStatusWindow(parameter, args[first])
                    : clientExecuteUtils.callClientExecuteFunction(parameter, args[first]);
            }
            // Arrays print one line per element with the [] suffix, the same form the arguments
            // use.
            foreach (DictionaryEntry entry in result) {
                if (entry.Value is string[]) {
                    foreach (string value in (string[])entry.Value) {
                        Console.WriteLine(entry.Key + "[] = " + value);
                    }
                }
                else {
                    Console.WriteLine(entry.Key + " = " + entry.Value);
                }
            }
            // The exit code is 0 only for a status of exactly "ok". A missing status compares as
            // null and gives 1.
            return "ok".Equals(result["status"]) ? 0 : 1;
        }
    }
}
