// Stand-in for the servers the ICD talks to, as one program: started with the path of its
// settings file (ICDServices.json beside it by default), it serves until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace ICDServices
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var settings = ServiceSettings.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "ICDServices.json"));
            using (var host = new ServicesHost(settings))
            {
                host.Start();
                Console.WriteLine($"ICD services listening on 127.0.0.1:{settings.HttpPort}, data in {settings.DataFolder}. Ctrl+C stops.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.Wait();
            }
            return 0;
        }
    }
}
