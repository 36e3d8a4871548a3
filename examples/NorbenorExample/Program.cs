/*
 * Splits the command line into "--name value" options and plain words, then dispatches on the
 * first word. "client" runs one command on the command client. "library" runs a ";"-separated list
 * of commands on one library connection. Output and errors go to the console. The exit code is 0
 * on success, 1 when a client or library exception is caught, and 2 for a usage error or an
 * unknown command in client mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galtetec.NorbenorLibrary;
using Norbenor.CommandClient;

namespace NorbenorExample
{
    /// <summary>
    /// Runs commands against a server:
    /// --host H --port P --user U (--password W | --key FILE --passphrase S) client COMMAND [PATH...]
    /// --host H --port P --user U --password W [--overwrite true] [--resume false] [--cookie C] library COMMAND [PATH...] [; COMMAND...]
    /// </summary>
    public static class Program
    {
        private const string Usage = "Usage: --host H --port P --user U (--password W | --key FILE --passphrase S) (client | library) COMMAND [PATH...]";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var words = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                // A "--name" followed by another argument takes that argument as its value, and a
                // repeated name keeps the last value. A "--name" at the very end becomes a plain
                // word. For example, "--host h client info" gives options {host: h} and words
                // [client, info].
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    words.Add(args[i]);
            }
            // Both a mode word and a command are required, as in "client info".
            if (words.Count < 2)
            {
                Console.WriteLine(Usage);
                return 2;
            }

            // Defaults apply only when an option is absent. User has no default, so it stays null
            // unless given.
            var host = Option(options, "host", "127.0.0.1");
            var port = int.Parse(Option(options, "port", "22"));
            var user = Option(options, "user", null);
            if (words[0] == "client")
                return RunCommand(host, port, user, options, words.Skip(1).ToList());
            if (words[0] == "library")
                return RunLibrary(host, port, user, options, words.Skip(1).ToList());
            Console.WriteLine(Usage);
            return 2;
        }

        private static string Option(Dictionary<string, string> options, string name, string fallback)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : fallback;
        }

        /// <summary>
        /// Connects with the key file when --key is present, passing the passphrase or null.
        /// Otherwise it uses the password, which defaults to empty. Whatever happens, including a
        /// failed connect or an unknown command, the finally block disconnects.
        /// </summary>
        private static int RunCommand(string host, int port, string user, Dictionary<string, string> options, List<string> words)
        {
            var client = new CommandClient();
            try
            {
                if (options.ContainsKey("key"))
                    client.connect(host, user, Option(options, "passphrase", null), options["key"], port);
                else
                    client.connect(host, user, Option(options, "password", ""), port);

                // Paths are read by index, so a command given too few paths throws
                // ArgumentOutOfRangeException. The catch below does not handle it, but the finally
                // still disconnects.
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

        /// <summary>
        /// Runs the library's commands, separated by ";", on one connection.
        /// </summary>
        private static int RunLibrary(string host, int port, string user, Dictionary<string, string> options, List<string> words)
        {
            // One connection serves every command and is disposed both when the loop ends and when
            // a caught exception returns 1. Only the password option is passed here; --key and
            // --passphrase play no part.
            using (var connection = new NorbenorConnection(new TransferRateTracker(), host, user, Option(options, "password", "")) { TcpPort = port })
            {
                try
                {
                    while (words.Count > 0)
                    {
                        // Takes words up to the next ";", then drops them and the separator. For
                        // "ls /a ; md5 /b", the first pass runs [ls, /a] and leaves [md5, /b].
                        // Skipping one past the end is harmless when no ";" remains. Two ";" in a
                        // row give an empty command, whose words[0] throws.
                        var command = words.TakeWhile(w => w != ";").ToList();
                        words = words.Skip(command.Count + 1).ToList();
                        RunLibraryCommand(connection, options, command);
                    }
                    return 0;
                }
                catch (NorbenorException e)
                {
                    Console.WriteLine(e.GetType().Name + ": " + e.Message);
                    return 1;
                }
                catch (CommandClientException e)
                {
                    Console.WriteLine(e.getCommandClientErrorMessage());
                    return 1;
                }
            }
        }

        private static void RunLibraryCommand(NorbenorConnection connection, Dictionary<string, string> options, List<string> words)
        {
            var paths = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "send":
                case "receive":
                    // The last path is the destination and every earlier one is a source, so "send
                    // a b /dest" sends a and b to /dest. Exactly one source uses the single-path
                    // overload. Any other count, including zero, uses the array form.
                    var sources = paths.Take(paths.Length - 1).ToArray();
                    // Resume is off for any given value except exactly "true". Overwrite is on
                    // only for exactly "true". Cookie stays null when not given.
                    var resume = Option(options, "resume", "true") == "true";
                    var overwrite = Option(options, "overwrite", "false") == "true";
                    var cookie = Option(options, "cookie", null);
                    var job = words[0] == "send"
                        ? (sources.Length == 1 ? connection.StartSend(sources[0], paths.Last(), resume, overwrite, cookie) : connection.StartSend(sources, paths.Last(), resume, overwrite, cookie))
                        : (sources.Length == 1 ? connection.StartReceive(sources[0], paths.Last(), resume, overwrite, cookie) : connection.StartReceive(sources, paths.Last(), resume, overwrite, cookie));
                    Wait(job);
                    break;
                case "ls":
                    // Prints one tab-separated line per entry: "d" or "-", permissions, size, the
                    // modified time in the universal sortable "u" format, and the name.
                    foreach (var file in connection.ListFiles(paths[0]))
                        Console.WriteLine("{0}\t{1}\t{2}\t{3:u}\t{4}", file.IsDirectory ? "d" : "-", file.Permissions, file.Size, file.ModifiedTime, file.Name);
                    break;
                case "md5": Console.WriteLine(connection.GetMd5CheckSum(paths[0])); break;
                case "rm": connection.Delete(paths[0]); Console.WriteLine("Deleted."); break;
                case "jobs":
                    foreach (var each in connection.GetAllJobs())
                        Console.WriteLine("Job {0}: {1}, {2:0.#}%", each.Id, each.State, each.TotalProgress);
                    break;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
        }

        /// <summary>
        /// Attaches console handlers to the job's events before blocking on WaitAsync. It then
        /// prints the job's final figures even when the wait failed.
        /// </summary>
        private static void Wait(IJob job)
        {
            // Holds the last printed tenth of progress. A progress line prints only when the
            // truncated percentage enters a new 10% band: 0 to 9.9 is band 0, and 19.9 truncates
            // to 19, which is band 1. Starting at -1 makes the first event print.
            var shown = -1;
            job.Progress += (sender, e) =>
            {
                if ((int)e.TotalProgress / 10 == shown) return;
                shown = (int)e.TotalProgress / 10;
                Console.WriteLine("Progress: {0} {1:0.#}%, job {2:0.#}%", e.FileName, e.FileProgress, e.TotalProgress);
            };
            job.FileStart += (sender, e) => Console.WriteLine("{0} {1}", e.EventType, e.FileName);
            job.FileStop += (sender, e) => Console.WriteLine("{0} {1}", e.EventType, e.FileName);
            job.FileError += (sender, e) => Console.WriteLine("{0} {1}: {2}", e.EventType, e.FileName, e.ErrorDescription);
            try
            {
                // Wait wraps a failure or cancellation in AggregateException. Only the first inner
                // exception is printed, and the summary below still runs.
                job.WaitAsync().Wait();
            }
            catch (AggregateException e)
            {
                Console.WriteLine(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
            Console.WriteLine("Job {0}: {1}, {2:0.#}%, {3} of {4} files, {5} bytes, {6} s, cookie {7}",
                job.Id, job.State, job.TotalProgress, job.FilesComplete, job.TotalFiles, job.TotalTransferredBytes, job.ElapsedSec, job.Cookie);
        }
    }
}
