/*
 * Talks to an instrument over a serial port, using short text commands ended by carriage returns.
 * SearchForInstrument probes ports and baud rates with checkForPrompt until a line starting with
 * an expected prompt arrives, and hands back that port still open. getFileNames, deleteFiles and
 * setClock then send directory, delete and set-clock commands on that port. Progress is reported
 * through static delegate fields that callers assign.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.IO.Ports;
using System.Threading;
using System.Windows.Media;
using System.Globalization;

namespace AlvaLix
{
    public class SolsaRix
    {
        /// <summary>
        /// When assigned, it is called with each port name just before that port is probed.
        /// </summary>
        public delegate void CurrentComDelegate(string com);
        public static CurrentComDelegate CurrentCom = null;

        public delegate void numFileDelegate(int num);
        /// <summary>
        /// getFileNames calls this after each entry with the running count, without checking for
        /// null, so it must be assigned before that call.
        /// </summary>
        public static numFileDelegate numFiles = null;

        public delegate void numFileDeletedDelegate(int num);
        /// <summary>
        /// deleteFiles calls this after each file's command pair with the running count, also
        /// without a null check.
        /// </summary>
        public static numFileDeletedDelegate numFilesDeleted = null;
        /// <summary>
        /// Set to the prompt that matched most recently; unchanged when no prompt matches.
        /// </summary>
        public static string LastPromptFound;


        /// <summary>
        /// Tries every port at the first baud rate, then every port at the next rate, and so on. On
        /// success the port stays open with 2 s timeouts and a cleared input buffer, StartComm
        /// holds its name, and the caller owns the port. On false, port may still refer to the last
        /// instance tried, already closed and disposed.
        /// </summary>
        public static bool SearchForInstrument(
            out SerialPort port,
            int[] baud,
            ref string StartComm,
            bool SearchAllPorts,
            string[] prompt, 
            string[] sleep)
        {
            port = null;
            string[] ports = SerialPort.GetPortNames();

            //put last port found first
            string oldPortLoc = "";
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i] == StartComm)
                {
                    oldPortLoc = ports[0];
                    ports[0] = StartComm;
                    ports[i] = oldPortLoc;
                    break;
                }
            }

            //if not opening all ports, only open last port
            if(!SearchAllPorts)
            {
                if(string.IsNullOrEmpty(oldPortLoc)){ return false; }
                Array.Resize(ref ports, 1);
                ports[0] = StartComm;
            }

            //loop through all possible ports/baud rates
            for (int x = 0; x < baud.Length; x++)
            {
                for (int i = 0; i < ports.Length; i++)
                {
                    //update current port if requested
                    if (CurrentCom != null)
                    {
                        CurrentCom(ports[i]);
                    }

                    // Stops probing ports once the WPF application has shut down; each later baud
                    // rate hits the same check.
                    if (Application.Current == null){break;}
                    try
                    {
                        // Probes use 8N1 framing and 100 ms timeouts, so a silent port fails
                        // quickly through a timeout exception caught below.
                        port = new SerialPort(ports[i], baud[x], Parity.None, 8, StopBits.One);
                        port.ReadTimeout = 100;
                        port.WriteTimeout = 100;
                        port.Open();
                        if(checkForPrompt(port, prompt, sleep))
                        {
                            port.ReadTimeout = 2000;
                            port.WriteTimeout = 2000;
                            Thread.Sleep(500);
                            port.DiscardInBuffer();
                            StartComm = ports[i];
                            return true;
                        }
                        else
                        {
                            if (port != null)
                            {
                                port.Close();
                                port.Dispose();
                            }
                        }
                    }
                    catch
                    {
                        if (port != null)
                        {
                            port.Close();
                            port.Dispose();
                        }
                    }
                }
            }
            return false;
        }

        public class FileStats
        {
            public string Name { get; set; }
            public string Size { get; set; }
            public string Date { get; set; }
            public ImageSource icon { get; set; }
            public string Type { get; set; }
            public bool Selected {get;set;}
        }

        /// <summary>
        /// Sends dd and skips up to 20 leading lines until one whose second field parses as a whole
        /// number with optional thousands separators, such as "DATA.TXT 1,024". Twenty misses or a
        /// read failure return false. Entries are then read until a blank line, skipping
        /// &lt;DIR&gt; lines. On any later exception the result is false, and items keeps whatever
        /// was added before it.
        /// </summary>
        public static bool getFileNames(
            SerialPort port,
            out List<FileStats> items )
        {
            items = new List<FileStats>();
            string[] file_stats;
            string line = null;
            int tempResult;

            try
            {
                port.DiscardInBuffer();
                port.Write("dd\r");
                int numSkip = 0;
                for (; numSkip < 20; numSkip++)
                {
                    try
                    {
                        line = port.ReadLine();
                    }
                    catch
                    {
                        return false;
                    }

                    // A null separator array splits on whitespace, and RemoveEmptyEntries
                    // collapses runs of spaces.
                    file_stats = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if((file_stats.Length > 1) && (int.TryParse(file_stats[1], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempResult)))
                    {
                        break;
                    }
                }
                if(numSkip == 20){return false;}

                int numFilesAdded = 0;
                while (true)
                {
                    if (line.Contains("<DIR>"))
                    {
                        line = port.ReadLine();
                        continue;
                    }
                    if (string.IsNullOrEmpty(line.Trim())){ break; }
                    file_stats = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                    //if time stamp is included
                    if (file_stats.Length > 2)
                    {
                        items.Add(new FileStats { Name = file_stats[0], Size = file_stats[1], Date = file_stats[2] + " " + file_stats[3] });
                    }
                    //no date stamp
                    else
                    {
                        items.Add(new FileStats { Name = file_stats[0], Size = file_stats[1] });
                    }

                    //update number of files found
                    numFilesAdded++;
                    numFiles(numFilesAdded);

                    line = port.ReadLine();
                }

                //discard any remaining data or extra lines
                Thread.Sleep(200);
                port.DiscardInBuffer();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Search for expected prompt
        /// for example, an OSP sensor uses ">" and an OSP downwelling SQ3x0 uses " stby "
        /// </summary>
        /// <param name="port">Serial port instance</param>
        public static bool checkForPrompt(
            SerialPort port,
            string[] prompt, 
            string[] sleep)
        {
            return checkForPrompt_recursion(port, prompt, sleep, 0);
        }

        /// <summary>
        /// Sends four carriage returns 200 ms apart, then reads up to four lines. A line beginning
        /// with a prompt entry gives true. A line beginning with a non-empty sleep entry sends two
        /// 0x03 bytes with pauses of 0.1, 0.5 and 1 s, flushes the input and retries at depth + 1;
        /// depths 0 to 4 allow five tries in all. Any exception, such as a read timeout, is
        /// swallowed and the result so far is returned.
        /// </summary>
        private static bool checkForPrompt_recursion(
            SerialPort port,
            string[] prompt,
            string[] sleep,
            int depth)
        {
            bool b_prompt = false;
            bool b_sleep = false;
            try
            {
                port.DiscardInBuffer();
                port.Write("\r");
                Thread.Sleep(200);
                port.Write("\r");
                Thread.Sleep(200);
                port.Write("\r");
                Thread.Sleep(200);
                port.Write("\r");
                for (int z = 0; z < 4 && (!b_prompt && !b_sleep); z++)
                {
                    string curr_line = port.ReadLine();
                    for (int x = 0; x < prompt.Count(); x++)
                    {
                        // Prompts match only as prefixes. Lines shorter than a prompt are skipped
                        // so that Substring cannot throw.
                        if(curr_line.Length >= prompt[x].Length)
                        {
                            b_prompt = (curr_line.Substring(0, prompt[x].Length) == prompt[x]);
                            if (b_prompt) 
                            {
                                LastPromptFound = prompt[x];
                                break; 
                            }
                        }
                    }
                    // Sleep entries are skipped once a prompt has matched. The empty-string check
                    // stops an empty entry from matching every line.
                    for(int k = 0; (k < sleep.Count()) && (!b_prompt && !b_sleep); k++)
                    {
                        if(curr_line.Length >= sleep[k].Length && !String.IsNullOrEmpty(sleep[k]))
                        {
                            b_sleep = (curr_line.Substring(0, sleep[k].Length) == sleep[k]);
                            {
                                if(b_sleep)
                                {
                                    Thread.Sleep(100);
                                    port.Write(new byte[] { 0x03},0,1);
                                    Thread.Sleep(500);
                                    port.Write(new byte[] { 0x03 }, 0, 1);
                                    Thread.Sleep(1000);
                                    port.DiscardInBuffer();
                                    if (depth < 4)
                                    {
                                        b_prompt = checkForPrompt_recursion(port, prompt, sleep, depth + 1);
                                    }
                                }
                            }
                        }
                    }
                }
                //clear out buffer of any unneccesary data
                Thread.Sleep(200);
                port.DiscardInBuffer();

            }
            catch { }
            return b_prompt;
        }

        /// <summary>
        /// For each file, sends "DL name", waits 1 s, sends y followed by the name, then waits 0.5
        /// s. Replies are never read, only discarded at the end. Returns true only if every write
        /// succeeded; an exception stops at the current file.
        /// </summary>
        public static bool deleteFiles(
            SerialPort port,
            string[] files)
        {
            bool b_del = false;
            try
            {
                int i = 0;
                foreach(string file in files)
                {
                    port.Write("DL " + file + "\r");
                    Thread.Sleep(1000);
                    port.Write("y" + file + "\r");
                    Thread.Sleep(500);
                    i++;
                    numFilesDeleted(i);
                }
                port.DiscardInBuffer();
                b_del = true;
            }
            catch { }

            return b_del;
        }
        /// <summary>
        /// Returns the date text the device echoed back, or null. The first try sends the
        /// four-digit-year form and expects the second reply line to hold the same 19 characters
        /// from its first digit, with that digit before index 20. Otherwise it resends in the
        /// two-digit-year form and accepts when the third reply line starts with Current Date/Time.
        /// </summary>
        public static string setClock(
            SerialPort port,
            DateTime time)
        {
            //There are two kinds of date stamps, 
            //Type I: "SC yyyy/mm/dd HH:mm:ss" 2017/02/20 19:54:12
            //Type II: "SC mm/dd/yy HH:mm:ss" 02/20/17 11:54:12

            //V6.29 and older comm protocol:
            //SC <new_date>\r
            //"Current Date/Time: 2017/02/23 02:22:35]> SC 2017/02/23 21:22:28" 
            //No double \r\n in response
            //V6.43b and newer comm protocol:
            //SC <new_date>\r\r
            //"Enter Date (YYYY/MM/DD HH:MM:SS) 
            //Current Date/Time is 2017/02/23 02:27:18
            //New Date/Time is Thu Feb 23 21:26:09 2017"

            try
            {
                // Escaping / and : keeps them literal in any culture. The result is always 19
                // characters: 10 for the date, a space, then 8 for the time.
                string current_date = time.ToString(@"yyyy\/MM\/dd HH\:mm\:ss", CultureInfo.InvariantCulture);
                port.WriteLine("SC " + current_date);
                //newer version requires carraige return to actually write date and time
                port.Write("\r");

                //attempt reading responses for old version of firmware
                port.ReadLine();
                string response = port.ReadLine();
                // If the reply holds no digit, i is -1 and Substring throws, so the catch returns
                // null.
                int i = response.IndexOfAny("0123456789".ToCharArray());
                if ((i < 20) && (current_date.Equals(response.Substring(i, 19))))
                {
                    return current_date;
                }

                //attempt reading responses for newer version of firmware
                Thread.Sleep(500);
                port.DiscardInBuffer();
                // This form is 17 characters long. The two reply lines read first are dropped.
                current_date = time.ToString(@"MM\/dd\/yy HH\:mm\:ss", CultureInfo.InvariantCulture);
                port.WriteLine("SC " + current_date);
                port.ReadLine();
                port.ReadLine();
                response = port.ReadLine();
                // A line shorter than 17 characters makes Substring throw, which also returns
                // null.
                if (response.Substring(0, 17).Equals("Current Date/Time"))
                {
                    return current_date;
                }
                else
                {
                    return null;
                }
            }
            catch { return null; }
        }
    }
}
