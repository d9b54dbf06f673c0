using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Stubs;
using Xunit;

//SolsaRix keeps its state in static fields
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvaLix.Tests
{
    public class SolsaRixTests
    {
        static readonly string[] Prompt = { ">" };
        static readonly string[] Sleep = { " stby " };
        static readonly DateTime Time = new DateTime(2030, 1, 2, 3, 4, 5);

        [Fact]
        public void CheckForPromptFindsTheInstrument()
        {
            using SerialPort port = Peer.Open(Peer.Start(Peer.NewFolder()));
            // The static field keeps its value from earlier tests, so it is cleared before
            // checking what this call sets.
            SolsaRix.LastPromptFound = null;

            Assert.True(SolsaRix.checkForPrompt(port, Prompt, Sleep));
            Assert.Equal(">", SolsaRix.LastPromptFound);
        }

        [Fact]
        public void CheckForPromptWakesASleepingInstrumentAndFailsOnASilentPort()
        {
            Instrument sleeping = new Instrument(null);
            Peer.Script(sleeping, "\r", " stby \r\n", "\u0003", "", "\r", ">\r\n");
            using SerialPort port = Peer.Open(sleeping);
            using SerialPort silent = Peer.Open(new Instrument(null));

            Assert.True(SolsaRix.checkForPrompt(port, Prompt, Sleep));
            // An Instrument that is never served stays silent, so this returns false only after
            // the port's read timeouts.
            Assert.False(SolsaRix.checkForPrompt(silent, Prompt, Sleep));
        }

        [Fact]
        public void GetFileNamesListsTheFilesAndSkipsFolders()
        {
            string folder = Peer.NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.bin"), "12345");
            Directory.CreateDirectory(Path.Combine(folder, "m"));
            File.WriteAllText(Path.Combine(folder, "z.txt"), "abc");
            File.SetLastWriteTime(Path.Combine(folder, "z.txt"), Time);
            List<int> counts = new List<int>();
            // The callback gets a running count per file and none for the folder, so it collects 1
            // then 2.
            SolsaRix.numFiles = num => counts.Add(num);
            using SerialPort port = Peer.Open(Peer.Start(folder));

            Assert.True(SolsaRix.getFileNames(port, out List<SolsaRix.FileStats> items));
            Assert.Equal(new[] { "a.bin", "z.txt" }, items.Select(item => item.Name));
            Assert.Equal(new[] { "5", "3" }, items.Select(item => item.Size));
            // The file's last write time comes back as yyyy/MM/dd HH:mm:ss.
            Assert.Equal("2030/01/02 03:04:05", items[1].Date);
            Assert.Equal(new[] { 1, 2 }, counts);
        }

        [Fact]
        public void GetFileNamesTakesALineWithNoDateAndFailsOnASilentPort()
        {
            SolsaRix.numFiles = num => { };
            Instrument peer = new Instrument(null);
            // A listing line with only a name and a size still counts as a file, with a null Date.
            Peer.Script(peer, "dd\r", "\r\nA.TXT 10\r\n\r\n>");
            using SerialPort port = Peer.Open(peer);
            using SerialPort silent = Peer.Open(new Instrument(null));

            Assert.True(SolsaRix.getFileNames(port, out List<SolsaRix.FileStats> items));
            Assert.Equal("A.TXT", items.Single().Name);
            Assert.Null(items.Single().Date);
            Assert.False(SolsaRix.getFileNames(silent, out items));
        }

        [Fact]
        public void DeleteFilesDeletesEachFile()
        {
            string folder = Peer.NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.bin"), "1");
            File.WriteAllText(Path.Combine(folder, "b.bin"), "2");
            int deleted = 0;
            // Only the last reported count is kept, which should equal the number of names passed.
            SolsaRix.numFilesDeleted = num => deleted = num;
            using SerialPort port = Peer.Open(Peer.Start(folder));

            Assert.True(SolsaRix.deleteFiles(port, new[] { "a.bin", "b.bin" }));
            Assert.Empty(Directory.GetFiles(folder));
            Assert.Equal(2, deleted);
        }

        [Fact]
        public void SetClockSetsTheInstrumentsClock()
        {
            using SerialPort port = Peer.Open(Peer.Start(Peer.NewFolder()));

            Assert.Equal("2030/01/02 03:04:05", SolsaRix.setClock(port, Time));
        }

        [Fact]
        public void SetClockFallsBackToTheNewerFirmwareAndFailsOnASilentPort()
        {
            //the newer firmware answers "Current Date/Time is", so the older firmware's check fails first
            Instrument newer = new Instrument(null);
            // The prompt is answered twice, after the carriage return and after the line feed,
            // because the newer firmware is tried only after the older one fails.
            Peer.Script(newer,
                "\r", "Enter Date (YYYY/MM/DD HH:MM:SS) \r\nCurrent Date/Time is 2017/02/23 02:27:18\r\n",
                "\n", "\r\nEnter Date (YYYY/MM/DD HH:MM:SS) \r\nCurrent Date/Time is 2017/02/23 02:27:18\r\n");
            using SerialPort port = Peer.Open(newer);
            using SerialPort silent = Peer.Open(new Instrument(null));

            // The newer firmware takes MM/dd/yy, so 2030-01-02 03:04:05 is sent as 01/02/30
            // 03:04:05.
            Assert.Equal("01/02/30 03:04:05", SolsaRix.setClock(port, Time));
            Assert.Null(SolsaRix.setClock(silent, Time));
        }
    }
}
