// Stand-in for the OAuth identity (sign-in) service: starts IdentityServer from the command line.
using System;
using System.Collections.Generic;

namespace IdentityService
{
    /// <summary>
    /// Usage: IdentityService.exe --port N [--client id:secret]... [--user name:password]...
    /// [--access-token-lifetime seconds] [--refresh-token-lifetime seconds]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var clients = new Dictionary<string, string>();
            var users = new Dictionary<string, string>();
            int port = 0;
            int accessTokenLifetime = 3600;
            int refreshTokenLifetime = 86400;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string[] pair = args[i + 1].Split(new[] { ':' }, 2);
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--client": clients[pair[0]] = pair[1]; break;
                    case "--user": users[pair[0]] = pair[1]; break;
                    case "--access-token-lifetime": accessTokenLifetime = int.Parse(args[i + 1]); break;
                    case "--refresh-token-lifetime": refreshTokenLifetime = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("Unknown option: " + args[i]);
                }
            }

            var server = new IdentityServer(port, clients, users, accessTokenLifetime, refreshTokenLifetime);
            server.Start();
            Console.WriteLine("Identity service stand-in listening on " + server.BaseUrl);
            // Runs until the process is stopped.
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
