using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Stubs;
using Xunit;

namespace AlvaLix.Tests
{
    public class YModemTests
    {
        [Fact]
        public void GetFileOffloadsAFileByName()
        {
            string folder = Peer.NewFolder();
            string offload = Peer.NewFolder();
            // 3000 is not a multiple of 128 or 1024, so the last block is padded and the size in
            // the header must trim it.
            byte[] data = new byte[3000];
            // A fixed seed makes the data the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), data);
            DateTime date = new DateTime(2025, 3, 4, 5, 6, 7);
            using SerialPort port = Peer.Open(Peer.Start(folder));
            YModem ymodem = new YModem(port);
            int transfered = -1;
            // Progress should end at 3000, the file size, so padding is not counted.
            ymodem.BytesTransfered += (sender, e) => transfered = ymodem.filePosition;

            Assert.True(ymodem.GetFile("big.bin", offload, 4, date));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(offload, "big.bin")));
            Assert.Equal(date, File.GetCreationTime(Path.Combine(offload, "big.bin")));
            Assert.Equal(3000, transfered);
            // The port is back at 9600 after the offload.
            Assert.Equal(9600, port.BaudRate);
        }

        [Fact]
        public void GetFileWithNoNameOffloadsTheFirstFile()
        {
            string folder = Peer.NewFolder();
            string offload = Peer.NewFolder();
            File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            using SerialPort port = Peer.Open(Peer.Start(folder));

            // An empty name takes the first file in name order, a.txt, though b.txt was written
            // first.
            Assert.True(new YModem(port).GetFile("", offload, 4, null));
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(offload).Select(Path.GetFileName));
        }

        [Fact]
        public void GetFileRefusesANameOutsideTheFolder()
        {
            string parent = Peer.NewFolder();
            string offload = Directory.CreateDirectory(Path.Combine(parent, "offload")).FullName;
            Instrument peer = new Instrument(null);
            Peer.Script(peer,
                "C", Peer.Latin1(Instrument.Block(0, Instrument.Header("../x", 10))),
                "\u0006C", Peer.Latin1(Instrument.Block(1, new byte[1024])),
                "\u0006", "\u0004",
                "\u0006C", Peer.Latin1(Instrument.Block(0, new byte[128])));
            using SerialPort port = Peer.Open(peer);

            Assert.False(new YModem(port).GetFile("x", offload, 4, null));
            Assert.Empty(Directory.GetFileSystemEntries(offload));
            Assert.False(File.Exists(Path.Combine(parent, "x")));
        }

        [Fact]
        public void GetFileAsksForABadBlockAgain()
        {
            string offload = Peer.NewFolder();
            byte[] data = new byte[1024];
            Encoding.ASCII.GetBytes("0123456789").CopyTo(data, 0);
            byte[] bad = Instrument.Block(1, data);
            bad[bad.Length - 1] ^= 0xFF;
            Instrument peer = new Instrument(null);
            Peer.Script(peer,
                "C", Peer.Latin1(Instrument.Block(0, Instrument.Header("d.bin", 10))),
                "\u0006C", Peer.Latin1(bad),
                "\u0015", Peer.Latin1(Instrument.Block(1, data)),
                "\u0006", "\u0004",
                "\u0006C", Peer.Latin1(Instrument.Block(0, new byte[128])));
            using SerialPort port = Peer.Open(peer);

            Assert.True(new YModem(port).GetFile("d.bin", offload, 4, null));
            Assert.Equal("0123456789", File.ReadAllText(Path.Combine(offload, "d.bin")));
        }

        [Fact]
        public void CancelOffloadLeavesNoPartialFile()
        {
            string folder = Peer.NewFolder();
            string offload = Peer.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[3000]);
            using SerialPort port = Peer.Open(Peer.Start(folder));
            YModem ymodem = new YModem(port);
            ymodem.BytesTransfered += (sender, e) =>
            {
                // Cancelling once data has arrived leaves a partly written file, which must be
                // removed when GetFile returns false.
                if (ymodem.filePosition > 0)
                    ymodem.CancelOffload();
            };

            Assert.False(ymodem.GetFile("big.bin", offload, 4, null));
            Assert.Empty(Directory.GetFiles(offload));
        }
    }
}
