using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Stubs;

namespace AlvaLix.Tests
{
    //The other end of the port: the stand-in instrument, or bytes a test writes itself on its pseudo-terminal
    static class Peer
    {
        public static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("alvalix").FullName;
        }

        //The stand-in instrument serving folder
        public static Instrument Start(string folder)
        {
            Instrument instrument = new Instrument(folder);
            // Serve runs until the process is killed, so a background thread keeps it from holding
            // the test run open.
            new Thread(instrument.Serve) { IsBackground = true }.Start();
            return instrument;
        }

        //As SearchForInstrument leaves a found port
        public static SerialPort Open(Instrument instrument)
        {
            SerialPort port = new SerialPort(instrument.PortName, 9600, Parity.None, 8, StopBits.One);
            // A peer that never answers then fails a read after two seconds instead of hanging the
            // test.
            port.ReadTimeout = 2000;
            port.WriteTimeout = 2000;
            port.Open();
            return port;
        }

        //Pairs of what to wait for and what to answer, bytes as Latin1 characters
        public static void Script(Instrument peer, params string[] steps)
        {
            new Thread(() =>
            {
                string seen = "";
                for (int i = 0; i < steps.Length; i += 2)
                {
                    // Starting at 0 keeps a step whose text is already in seen from looking like
                    // the end of the stream.
                    int b = 0;
                    // A negative ReadByte ends the whole script without writing the remaining
                    // answers.
                    while (!seen.Contains(steps[i]) && (b = peer.ReadByte()) >= 0)
                        seen += (char)b;
                    if (b < 0)
                        return;
                    // Only text after the match is kept, so with seen "x\r>" and step "\r" the
                    // next wait starts from ">" and cannot match the same bytes twice.
                    seen = seen.Substring(seen.IndexOf(steps[i], StringComparison.Ordinal) + steps[i].Length);
                    peer.Write(Encoding.Latin1.GetBytes(steps[i + 1]));
                }
            }) { IsBackground = true }.Start();
        }

        public static string Latin1(byte[] bytes)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
