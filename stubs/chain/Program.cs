// Stand-in for the servers of the PKT network: starts the chain stand-in from the command line,
// prints its ports, and runs until standard input closes, Ctrl-C, or it is killed.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ChainStandIn
{
    static class Program
    {
        const string Usage = "usage: chain [--p2p-port N] [--electrum-port N] [--http-port N] (0 picks a free port)\n" +
            "             [--pay ADDRESS=AMOUNT]... [--blocks N] [--mine-interval SECONDS] [--mine-at-once]\n" +
            "             [--update-version X] [--update-critical] [--ca-file PATH] [--page-size N]";

        static int Main(string[] args)
        {
            var server = new ChainServer { CaFile = Path.Combine(Path.GetTempPath(), "chain-ca.pem") };
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string value = i + 1 < args.Length ? args[i + 1] : null;
                    switch (args[i])
                    {
                        case "--p2p-port": server.P2PPort = int.Parse(value); i++; break;
                        case "--electrum-port": server.ElectrumPort = int.Parse(value); i++; break;
                        case "--http-port": server.HttpPort = int.Parse(value); i++; break;
                        case "--blocks": server.Blocks = int.Parse(value); i++; break;
                        case "--mine-interval": server.MineInterval = double.Parse(value, CultureInfo.InvariantCulture); i++; break;
                        case "--mine-at-once": server.MineAtOnce = true; break;
                        case "--update-version": server.UpdateVersion = value ?? throw new FormatException(); i++; break;
                        case "--update-critical": server.UpdateCritical = true; break;
                        case "--ca-file": server.CaFile = value ?? throw new FormatException(); i++; break;
                        case "--page-size": server.PageSize = int.Parse(value); i++; break;
                        case "--pay":
                            int equals = (value ?? "").LastIndexOf('=');
                            server.Payments.Add(Tuple.Create(value.Substring(0, equals), decimal.Parse(value.Substring(equals + 1), CultureInfo.InvariantCulture)));
                            i++;
                            break;
                        default: throw new FormatException();
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                server.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("chain: " + e.Message);
                return 1;
            }
            Console.WriteLine("p2p 127.0.0.1:" + server.P2PPort);
            Console.WriteLine("electrum tcp://127.0.0.1:" + server.ElectrumPort);
            Console.WriteLine("http-proxy http://127.0.0.1:" + server.HttpPort);
            Console.WriteLine("ca-file " + server.CaFile);
            Console.WriteLine("height " + server.Height);
            Console.WriteLine("export HTTP_PROXY=http://127.0.0.1:{0} HTTPS_PROXY=http://127.0.0.1:{0} SSL_CERT_FILE={1}", server.HttpPort, server.CaFile);

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            new Thread(() =>
            {
                Console.In.ReadToEnd();
                done.Set();
            }) { IsBackground = true }.Start();
            done.Wait();
            server.Stop();
            return 0;
        }
    }
}
