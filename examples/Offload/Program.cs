//Example of the serial API: set the instrument's clock, list its files and offload them all
//Usage: Offload PORT FOLDER
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using AlvaLix;

namespace Offload
{
    class Program
    {
        static int Main(string[] args)
        {
            //the settings SearchForInstrument leaves a found port with
            SerialPort port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 2000;
            port.WriteTimeout = 2000;
            port.Open();

            if (!SolsaRix.checkForPrompt(port, new[] { ">" }, new[] { " stby " }))
            {
                Console.WriteLine("No instrument answered on " + args[0]);
                return 1;
            }

            Console.WriteLine("Clock set to " + SolsaRix.setClock(port, DateTime.Now));

            //getFileNames reports each file it finds through numFiles, so it must be set first
            List<SolsaRix.FileStats> files;
            SolsaRix.numFiles = num => { };
            if (!SolsaRix.getFileNames(port, out files))
            {
                Console.WriteLine("Could not list the files");
                return 1;
            }

            int failed = 0;
            YModem ymodem = new YModem(port);
            Directory.CreateDirectory(args[1]);
            foreach (SolsaRix.FileStats file in files)
            {
                Console.WriteLine(file.Name + " " + file.Size + " " + file.Date);
                DateTime? date = null;
                if (file.Date != null)
                    date = DateTime.Parse(file.Date, CultureInfo.InvariantCulture);

                if (ymodem.GetFile(file.Name, args[1], 4, date))
                    Console.WriteLine("  offloaded " + file.Name + ": " + ymodem.filePosition + " bytes");
                else
                {
                    Console.WriteLine("  offload of " + file.Name + " failed");
                    failed++;
                }
            }

            port.Close();
            return failed == 0 ? 0 : 1;
        }
    }
}
