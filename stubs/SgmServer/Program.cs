// Stand-in for the SGM server, a host program that can't be had here. It logs on as SGM with the
// IPC stand-in and sends every packet it receives from WCM back to WCM unchanged. A line of hex typed
// on its console is sent as a packet to WCM, as SGM sends its events.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using IPCLib;

namespace SgmServer
{
    internal static class Program
    {
        private const string MyName = "SGM";

        /// <summary>
        /// The party that SGM serves.
        /// </summary>
        private const string Client = "WCM";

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
            Console.WriteLine("SGM: logged on, echoing packets from " + Client);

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
                byte[] received;
                while (ipc.ReceiveData(out received, Client) > 0)
                {
                    ipc.SendData(received, received.Length, Client);
                    Console.WriteLine("SGM: echoed " + received.Length + " bytes to " + Client);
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
                    Console.WriteLine("SGM: sent " + packet.Length + " bytes to " + Client + (ipc.SendData(packet, packet.Length, Client) == 0 ? "" : ": " + ipc.GetError_SPX()));
                }
                Thread.Sleep(20);
            }
        }
    }
}
