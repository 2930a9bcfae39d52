// Stand-in for the SGM server, a host program that can't be had here. It logs on as SGM with the
// IPC stand-in and sends every packet it receives back to its sender unchanged. A line of hex
// typed on its console is sent as a packet to every other party, as SGM sends its events.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using IPCLib;

namespace SgmServer
{
    internal static class Program
    {
        private const string MyName = "SGM";

        /// <summary>
        /// Usage: SgmServer.exe [address file]; the default is spxtcp.dat in the current folder.
        /// </summary>
        private static int Main(string[] args)
        {
            string addressFile = args.Length > 0 ? args[0] : "spxtcp.dat";
            var ipc = new CIPC(2048);
            ipc.EnableTraceSuFile("ipcSGM.log");
            ipc.strInitFile = addressFile;
            if (ipc.Init_SPX(MyName) != 0)
            {
                Console.Error.WriteLine("SGM: " + ipc.GetError_SPX());
                return 1;
            }
            string[] parties = File.ReadAllLines(addressFile)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 3 && !fields[0].StartsWith("#") && fields[0] != MyName)
                .Select(fields => fields[0]).ToArray();
            Console.WriteLine("SGM: logged on, echoing packets from " + string.Join(", ", parties));

            var typed = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    typed.Add(line.Trim());
            }) { IsBackground = true }.Start();

            while (true)
            {
                ipc.Gestore_SPX();
                foreach (string party in parties)
                {
                    byte[] packet;
                    while (ipc.ReceiveData(out packet, party) > 0)
                    {
                        ipc.SendData(packet, packet.Length, party);
                        Console.WriteLine("SGM: echoed " + packet.Length + " bytes to " + party);
                    }
                }
                string hex;
                while (typed.TryTake(out hex))
                {
                    byte[] packet;
                    try
                    {
                        packet = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                    }
                    catch (FormatException)
                    {
                        Console.WriteLine("SGM: not hex: " + hex);
                        continue;
                    }
                    foreach (string party in parties)
                        Console.WriteLine("SGM: sent " + packet.Length + " bytes to " + party + (ipc.SendData(packet, packet.Length, party) == 0 ? "" : ": " + ipc.GetError_SPX()));
                }
                Thread.Sleep(20);
            }
        }
    }
}
