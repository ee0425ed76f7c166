// Stand-in for the program's website: starts WebsiteStandIn on 127.0.0.1 from the command line,
// e.g. mono TelvoroWebsite.exe --port 5080 --account admin@school.example:secret
// and runs until it is stopped (Ctrl+C). It is not part of the program.
using System;
using System.Threading;

namespace TelvoroWebsite
{
    public static class Program
    {
        private const string Usage =
            "Stand-in for the Telvoro website (not the real site).\n" +
            "  --port N                 port on 127.0.0.1 (default 5080)\n" +
            "  --account EMAIL:PASS     an account; repeat for more\n" +
            "  --mail-dir DIR           where send-mail writes one .eml per teacher\n" +
            "  --update-version V       the version that the update check offers\n" +
            "  --update-file FILE       the file served as that version's download\n" +
            "  --notes TEXT             release notes of that version\n" +
            "Then run the program with TELVORO_WEBSITE_URL=http://127.0.0.1:N";

        public static int Main(string[] args)
        {
            var options = new WebsiteOptions { Port = 5080 };
            for (int i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); i++; break;
                    case "--mail-dir": options.MailDirectory = value; i++; break;
                    case "--update-version": options.UpdateVersion = value; i++; break;
                    case "--update-file": options.UpdateFile = value; i++; break;
                    case "--notes": options.ReleaseNotes = value; i++; break;
                    case "--account":
                        var colon = value.IndexOf(':');
                        if (colon <= 0)
                        {
                            Console.Error.WriteLine("--account needs EMAIL:PASSWORD");
                            return 2;
                        }
                        options.Accounts[value.Substring(0, colon)] = value.Substring(colon + 1);
                        i++;
                        break;
                    default:
                        Console.WriteLine(Usage);
                        return args[i] == "--help" ? 0 : 2;
                }
            }

            var site = new WebsiteStandIn(options) { Log = line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line) };
            site.Start();
            Console.WriteLine("Telvoro website stand-in on " + site.BaseUrl + " (" + options.Accounts.Count +
                              " accounts, mail to " + options.MailDirectory + ")");
            Console.WriteLine("Run the program with TELVORO_WEBSITE_URL=" + site.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
