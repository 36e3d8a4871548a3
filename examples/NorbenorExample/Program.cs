using System;
using System.Collections.Generic;
using Norbenor.CommandClient;

namespace NorbenorExample
{
    /// <summary>
    /// Runs one command against a server:
    /// --host H --port P --user U (--password W | --key FILE --passphrase S) COMMAND [PATH...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var words = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    words.Add(args[i]);
            }
            if (words.Count == 0)
            {
                Console.WriteLine("Usage: --host H --port P --user U (--password W | --key FILE --passphrase S) COMMAND [PATH...]");
                return 2;
            }

            var host = Option(options, "host", "127.0.0.1");
            var port = int.Parse(Option(options, "port", "22"));
            var user = Option(options, "user", null);
            return RunCommand(host, port, user, options, words);
        }

        private static string Option(Dictionary<string, string> options, string name, string fallback)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : fallback;
        }

        private static int RunCommand(string host, int port, string user, Dictionary<string, string> options, List<string> words)
        {
            var client = new CommandClient();
            try
            {
                if (options.ContainsKey("key"))
                    client.connect(host, user, Option(options, "passphrase", null), options["key"], port);
                else
                    client.connect(host, user, Option(options, "password", ""), port);

                switch (words[0])
                {
                    case "info": Console.WriteLine(client.execInfo()); break;
                    case "ls": Console.Write(client.execLs(words[1])); break;
                    case "du": Console.WriteLine(client.execDu(words[1])); break;
                    case "md5sum": Console.WriteLine(client.execMd5sum(words[1])); break;
                    case "df": Console.Write(client.execDf()); break;
                    case "cp": client.execCp(words[1], words[2]); Console.WriteLine("Copied."); break;
                    case "mv": client.execMv(words[1], words[2]); Console.WriteLine("Moved."); break;
                    case "rm": client.execRm(words[1]); Console.WriteLine("Removed."); break;
                    case "mkdir": client.execMkdir(words[1]); Console.WriteLine("Created."); break;
                    default: Console.WriteLine("Unknown command: " + words[0]); return 2;
                }
                return 0;
            }
            catch (CommandClientException e)
            {
                Console.WriteLine(e.getCommandClientErrorMessage());
                return 1;
            }
            finally
            {
                client.disconnect();
            }
        }
    }
}
