// Stand-in for the team's release server (stubs/): a local dev server, not the real one.
using System;
using System.Globalization;

namespace LotR.DevServer
{
    /// <summary><c>dotnet run --project stubs/DevServer -- --port 5080 --data &lt;folder&gt;</c></summary>
    public static class Program
    {
        /// <summary>Starts the server and runs until it is stopped (Ctrl+C).</summary>
        public static int Main(string[] args)
        {
            int port = 5080;
            string data = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--data") data = args[++i];
            }
            if (data == null)
            {
                Console.Error.WriteLine("usage: DevServer --port <port> --data <folder>");
                return 2;
            }
            var app = DevServerApp.Build(data, port);
            Console.WriteLine("Dev server on http://127.0.0.1:" + port + "/ serving " + System.IO.Path.GetFullPath(data));
            Console.WriteLine("Trust key: " + DevKeys.PublicKeyFile(data));
            app.Run();
            return 0;
        }
    }
}
