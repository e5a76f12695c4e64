// Stand-in for Microsoft Graph, its sign-in endpoint and the internet check, which are not
// reachable here. Start: dotnet run --project stubs/GraphStub -- --data tenant.json --port 5080
// (or --encrypt VALUE to encrypt a job file's credential), then point the programs at it with TEAMSBACKUP_SERVICE_ROOT=http://127.0.0.1:5080.
using System;
using System.Threading;

namespace GraphStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // "--encrypt VALUE" prints VALUE encrypted with the project's DpapiEncryption, for job files.
            if (Argument(args, "--encrypt") is string plain)
            {
                Console.WriteLine(CommonApi.DpapiEncryption.Encrypt(plain));
                return;
            }
            string data = Argument(args, "--data") ?? "tenant.json";
            int port = int.Parse(Argument(args, "--port") ?? "5080");
            using var server = new GraphStubServer(data, port);
            server.Start();
            Console.WriteLine($"Graph stand-in listening on {server.Root} with data {data}");
            Thread.Sleep(Timeout.Infinite);
        }

        private static string Argument(string[] args, string key)
        {
            int i = Array.IndexOf(args, key);
            return i >= 0 && i < args.Length - 1 ? args[i + 1] : null;
        }
    }
}
