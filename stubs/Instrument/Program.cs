//Stand-in for the LISST-style instrument, for the example and the tests: not the maker's firmware
//Usage: Instrument FOLDER; prints the pseudo-terminal's path, then serves FOLDER until killed
using System;

namespace Stubs
{
    class Program
    {
        static void Main(string[] args)
        {
            Instrument instrument = new Instrument(args[0]);
            Console.WriteLine(instrument.PortName);
            instrument.Serve();
        }
    }
}
