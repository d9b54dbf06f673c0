using System;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;


namespace AlvaLix
{
    public class YModem
    {
        //We can pass in our whole port here, or when we refactor, just the stream part
        //For initial refactor, we keep reference to whole port to knock the port out from under us when we're done
        //I think we should have UI code deal with that because if we close the port, we cannot check it in management interface
        private SerialPort Port;
        private bool cancel;

        const byte SUB = 0x1A;
        const byte EOT = 0x04;
        const byte SOH = 1;
        const byte STX = 2;

        int fileSize;

        int _filePosition;

        public int filePosition
        {
            get { return _filePosition; }
            set
            {
                _filePosition = value;
                BytesTransfered?.Invoke(this, EventArgs.Empty);
            }
        }


        string offDir;

        readonly byte[] C = { 0x43 };
        readonly byte[] ACK = { 0x06 };
        readonly byte[] NAK = { 0x15 };
        readonly byte[] CAN = { 0x18 };

        public event EventHandler BytesTransfered;

        //The simplified way where we just read bytes off the stream
        public YModem(SerialPort mPort)
        {
            Port = mPort;
        }

        /// <summary>
        /// Stop the current offload
        /// </summary>
        public void CancelOffload()
        {
            cancel = true;
        }


        void WriteToLog(string txt)
        {
            System.Diagnostics.Trace.WriteLine(txt);
        }


        /// <summary>
        /// Receive a file over YModem from the attached instrument
        /// </summary>
        /// <param name="fileName">Set to a blank string for the first file in the storage, may return the remaining files in storage as fileName is changed</param>
        /// <param name="offloadDir">The directory to save the offloaded file(s) to</param>
        /// <param name="baudNumber">The number corresponding to the baudrate to offload at, use command BSP to find out and BS to set</param>
        /// <returns>True the transfer completes correctly, false on an error</returns>
        public bool GetFile(string fileName, string offloadDir, int baudNumber, DateTime? creationDate)
        {
            offDir = offloadDir;

            int desiredBaudRate;
            switch (baudNumber)
            {
                case 0:
                    desiredBaudRate = 9600;
                    break;
                case 1:
                    desiredBaudRate = 19200;
                    break;
                case 2:
                    desiredBaudRate = 38400;
                    break;
                case 3:
                    desiredBaudRate = 57600;
                    break;
                case 4:
                    desiredBaudRate = 115200;
                    break;
                default:
                    desiredBaudRate = 115200;
                    break;
            }

            Port.DiscardInBuffer();
            //ok, we have extended the system so that YS <file equals ""> returns the next alphabetical file
            //The change is backwards compatible, so this could cause issues for someone not using the correct communication procedures
            Port.Write("YS " + baudNumber + " " + fileName + "\r");
            Thread.Sleep(300);
            Port.DiscardInBuffer();

            int originalBaudRate = Port.BaudRate;

            //Now that we have that command issued, the next thing the instrument is going to send is the old baud rate
            //This is as per the original protocol, when both ends want to change to a new baud rate while transmitting maintaining
            //communications, they both switch over to the first baud rate for this one file and then switch to the new rate for the
            //rest of the files
            Port.BaudRate = desiredBaudRate;

            //it definitely feels like there is some leftover spillover going on here
            Port.ReadTimeout = 2000;
            Thread.Sleep(150);
            Port.DiscardInBuffer();

            for (int RetryStart = 0; RetryStart < 4; RetryStart++)
            {
                Port.Write(C, 0, 1);
                byte[] buffer;

                int packetResult = ReadPacket(out buffer, Port);
                //at this point we have received "file size in bytes number of bytes and switched to 115200
                if (packetResult == 1)
                {
                    if (ProcessPackets(buffer, creationDate) == false)
                    {
                        break;
                    }
                    Port.BaudRate = originalBaudRate;
                    return true;
                }

                WriteToLog("start retry number: " + RetryStart);
                //there is an issue where we read in garbled bytes and reread a sty packet, we don't want to propagate those errors
                Thread.Sleep(500);
                Port.DiscardInBuffer();
            }

            //We are done, we got an error when offloading the file, send some CAN bytes
            Thread.Sleep(1000);
            Port.Write(CAN, 0, 1);
            Port.Write(CAN, 0, 1);
            Port.Write(CAN, 0, 1);
            Port.Write(CAN, 0, 1);

            Port.BaudRate = originalBaudRate;
            return false;
        }


        bool ProcessPackets(byte[] buffer, DateTime? creationDate)
        {
            //Get the first zero
            int zeroPos = Array.IndexOf(buffer, (byte)0);
            //This finds the first space and if this works, we have a file size
            int spacePos = Array.IndexOf(buffer, (byte)' ');
            if (spacePos < 1)
            {
                spacePos = Array.IndexOf(buffer, (byte)0, zeroPos + 1);
            }

            byte[] tempBuffer = new byte[spacePos - zeroPos - 1];
            Array.Copy(buffer, zeroPos + 1, tempBuffer, 0, spacePos - zeroPos - 1);
            fileSize = int.Parse(Encoding.ASCII.GetString(tempBuffer));

            filePosition = 0;

            tempBuffer = new byte[zeroPos];
            Array.Copy(buffer, 0, tempBuffer, 0, zeroPos);
            string fileName = Encoding.ASCII.GetString(tempBuffer);
            string fullPath = ResolveOffloadPath(fileName);
            if (fullPath == null)
            {
                WriteToLog("File name outside offload directory: " + fileName);
                return false;
            }
            FileStream file = new FileStream(fullPath, FileMode.Create);

            //send ACK to sty packet, send C for the next one
            Port.Write(ACK, 0, 1);
            Port.Write(C, 0, 1);

            while (!cancel)
            {
                int packetResult = ReadPacket(out buffer, Port);
                for (int i = 0; i < 3 && packetResult == 0; i++)
                {
                    WriteToLog("retry number: " + i);
                    Thread.Sleep(300);
                    Port.DiscardInBuffer();
                    Port.Write(NAK, 0, 1);
                    packetResult = ReadPacket(out buffer, Port);
                }

                switch (packetResult)
                {
                    case 0:
                        cancel = true;
                        break;
                    case 1:
                        int sizeToSave;
                        if (fileSize - filePosition > buffer.Length)
                        {
                            //if we are not at the last buffer, it should be 1024
                            sizeToSave = buffer.Length;
                        }
                        else
                        {
                            sizeToSave = fileSize - filePosition;
                        }

                        file.Write(buffer, 0, sizeToSave);
                        filePosition += sizeToSave;
                        Port.Write(ACK, 0, 1);
                        break;
                    case 2:
                        file.Close();
                        //acknowledge that we got the EOT
                        //send a C for the STX
                        Port.Write(ACK, 0, 1);
                        Port.Write(C, 0, 1);

                        //get a STX packet
                        packetResult = ReadPacket(out buffer, Port);
                        //Retry on errors
                        for (int i = 0; i < 3 && packetResult == 0; i++)
                        {
                            WriteToLog("retry final packet: " + i);
                            Thread.Sleep(300);
                            Port.DiscardInBuffer();
                            Port.Write(NAK, 0, 1);
                            packetResult = ReadPacket(out buffer, Port);
                        }

                        Port.Write(ACK, 0, 1);
                        //send ACK to EOT and CRC
                        Port.Write(ACK, 0, 1);
                        Thread.Sleep(300);
                        Port.DiscardInBuffer();

                        if (creationDate != null)
                            File.SetCreationTime(fullPath, (DateTime)creationDate);

                        return true;
                    default:
                        cancel = true;
                        break;
                }
            }

            file.Close();
            File.Delete(fullPath);
            cancel = false;
            return false;
        }

        private string ResolveOffloadPath(string name)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(offDir) ? "." : offDir);
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }



        /// <returns>0 = error, 1 = ISO OK, 2 = EOT</returns>
        int ReadPacket(out byte[] packetData, SerialPort Port)
        {
            int retVal = 0;

            packetData = new byte[0];

            byte[] firstByte = new byte[1];
            if (ReadData(firstByte, 1) == false)
            {
                WriteToLog("No First Byte");
                return 0;
            }

            byte[] checkSum = new byte[2];

            switch (firstByte[0])
            {
                //SOH - 128 Bytes
                case SOH:
                    Port.ReadByte();
                    Port.ReadByte();
                    Array.Resize(ref packetData, 128);
                    if (ReadData(packetData, 128) == false)
                    {
                        WriteToLog("Incorrect 128 Packet Size");
                        return 0;
                    }
                    break;
                //STX - 1024 Bytes
                case STX:
                    Port.ReadByte();
                    Port.ReadByte();
                    Array.Resize(ref packetData, 1024);
                    if (ReadData(packetData, 1024) == false)
                    {
                        WriteToLog("Incorrect 1024 packet size");
                        return 0;
                    }
                    break;
                //EOT
                case EOT:
                    retVal = 2;
                    return retVal;
                //Something screwed up
                default:
                    WriteToLog("Unknown First Byte");
                    Array.Resize(ref packetData, 10);
                    ReadData(packetData, 10);
                    return retVal;
            }

            if (ReadData(checkSum, 2) == false)
            {
                WriteToLog("No Checksum");
                return 0;
            }

            Crc16Ccitt calculator = new Crc16Ccitt(InitialCrcValue.Zeros);
            byte[] checkBytes = calculator.ComputeChecksumBytes(packetData);

            if (checkSum.SequenceEqual(checkBytes))
            {
                retVal = 1;
            }
            else
            {
                WriteToLog("Bad Checksum");
            }

            return retVal;
        }

        bool ReadData(byte[] responseBytes, int bytesExpected)
        {
            int readBytesAt = 0;
            try
            {
                int bytesRead;

                while (bytesExpected > 0 && (bytesRead = Port.Read(responseBytes, readBytesAt, bytesExpected)) > 0)
                {
                    readBytesAt += bytesRead;
                    bytesExpected -= bytesRead;
                }

                return bytesExpected == 0;
            }
            catch (Exception e)
            {
                WriteToLog("Read Data Exception: " + e.ToString());
                WriteToLog(bytesExpected.ToString());
                return false;
            }

        }

        private class Crc16Ccitt
        {
            const ushort poly = 0x1021;
            ushort[] table = new ushort[256];
            ushort initialValue = 0;

            public ushort ComputeChecksum(byte[] bytes)
            {
                ushort crc = this.initialValue;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
                }
                return crc;
            }

            public byte[] ComputeChecksumBytes(byte[] bytes)
            {
                ushort crc = ComputeChecksum(bytes);
                return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xff) };
            }

            public Crc16Ccitt(InitialCrcValue initialValue)
            {
                this.initialValue = (ushort)initialValue;

                ushort temp, a;
                for (int i = 0; i < table.Length; ++i)
                {
                    temp = 0;
                    a = (ushort)(i << 8);
                    for (int j = 0; j < 8; ++j)
                    {
                        if (((temp ^ a) & 0x8000) != 0)
                        {
                            temp = (ushort)((temp << 1) ^ poly);
                        }
                        else
                        {
                            temp <<= 1;
                        }
                        a <<= 1;
                    }
                    table[i] = temp;
                }
            }
        }

        private enum InitialCrcValue
        {
            Zeros = 0x0000,
            NonZero1 = 0xffff,
            NonZero2 = 0x1D0F,
        }
    }
}
