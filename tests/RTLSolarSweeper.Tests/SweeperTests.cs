using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SolarSweeper.Tests
{
    // Runs the built program as its users do: answers on standard input, an I/Q file for the dongle stand-in,
    // a client on 127.0.0.1:8888. The tests of one class run one at a time: they share the port and SolarSweeper.ini.
    public class SweeperTests : IDisposable
    {
        static readonly string IniFile = Path.Combine(AppContext.BaseDirectory, "SolarSweeper.ini");
        readonly string iqFile = Path.GetTempFileName();
        readonly StringBuilder output = new StringBuilder();
        Process program;

        public SweeperTests()
        {
            // Without this, settings saved by an earlier test would be read and the prompts
            // skipped.
            File.Delete(IniFile);
        }

        public void Dispose()
        {
            program.Kill();
            program.WaitForExit();
            File.Delete(iqFile);
        }

        // One hop's 1024 bytes: a complex tone of 5 cycles in 32 samples, I first: 5 bins above the hop's centre,
        // rearranged index 16 + 5 = 21, bin 17 of those kept from 32.
        static byte[] ToneHop(int amplitude)
        {
            byte[] hop = new byte[1024];
            for (int n = 0; n < 512; n++)
            {
                double angle = 2 * Math.PI * 5 * n / 32;
                // 127 stands for zero, so an amplitude up to 127 keeps every byte in range: 100
                // gives 27 to 227.
                hop[2 * n] = (byte)Math.Round(127 + amplitude * Math.Cos(angle));
                hop[2 * n + 1] = (byte)Math.Round(127 + amplitude * Math.Sin(angle));
            }
            return hop;
        }

        string Output
        {
            get { lock (output) return output.ToString(); }
        }

        void Start(byte[] iq, string answers)
        {
            File.WriteAllBytes(iqFile, iq);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RTLSolarSweeper.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["RTLSDR_IQ_FILE"] = iqFile;
            program = Process.Start(start);
            // OutputDataReceived runs on another thread, so the builder is locked here and in
            // Output.
            program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            program.BeginOutputReadLine();
            // All answers are written up front, then input is closed.
            program.StandardInput.Write(answers);
            program.StandardInput.Close();

            // Polls every 100 ms for up to about 30 s before connecting, and fails at once if the
            // program has exited.
            for (int tries = 0; !Output.Contains("Waiting for a connection..."); tries++)
            {
                Assert.False(program.HasExited || tries > 300, "The program printed:\n" + Output);
                Thread.Sleep(100);
            }
        }

        // Connects as the spectrograph does, checks the header and returns the first sweep as sent.
        static ushort[] ReadSweep(string header, int channels)
        {
            using var client = new TcpClient("127.0.0.1", 8888) { ReceiveTimeout = 10000 };
            NetworkStream stream = client.GetStream();
            // The header, 2 bytes a channel and the two closing 254 bytes: with 240 channels, 482
            // bytes after the header.
            byte[] received = new byte[header.Length + channels * 2 + 2];
            stream.ReadExactly(received);

            Assert.Equal(header, Encoding.ASCII.GetString(received, 0, header.Length));
            Assert.Equal(new byte[] { 254, 254 }, received[^2..]);
            return Enumerable.Range(0, channels)
                .Select(i => (ushort)(received[header.Length + 2 * i] << 8 | received[header.Length + 2 * i + 1]))
                .ToArray();
        }

        [Fact]
        public void PromptedSettingsAreSavedAndEachClientGetsTheHeaderAndSweeps()
        {
            // All-127 bytes carry no signal; the tone fills hop 3 alone, bytes 3072 to 4095.
            byte[] iq = Enumerable.Repeat((byte)127, 10 * 1024).ToArray();
            ToneHop(100).CopyTo(iq, 3 * 1024);
            // Gain 28.0, post-FFT gain left empty, 20.5 MHz, medium, no spike filter, voltage, 240 channels, save.
            Start(iq, "28.0\n\n20.5\n1\nn\nv\n0\ny\n");

            Assert.Contains("Device Detected: RTL-SDR stand-in (no dongle)   Tuner Type: R820T", Output);
            Assert.Contains("0\t0.9\t1.4\t2.7\t3.7\t7.7", Output);
            // The empty post-FFT gain answer is saved as 500.
            Assert.Equal(new[] { "28.0", "20.500", "1", "0", "1", "0", "500" },
                File.ReadAllLines(IniFile).Where(line => !line.StartsWith("#")));

            // 10 hops of 1.536 MHz from 20.5 MHz; 24 bins a hop.
            ushort[] sweep = ReadSweep("F 28180000|S 15360000|O 0|C 240|", 240);
            // Hop 3's bin 17 (26.196 MHz) is value 3 * 24 + 17, sent in reverse order: 0.01 * 100 * 32 * 500 is clamped to 4095.
            Assert.Equal(239 - (3 * 24 + 17), Array.IndexOf(sweep, sweep.Max()));
            Assert.Equal(4095, sweep.Max());

            // The first client has closed; the next one is served too.
            ReadSweep("F 28180000|S 15360000|O 0|C 240|", 240);
        }

        [Fact]
        public void SettingsFileIsAppliedWithoutPrompts()
        {
            // Gain 28.0, 50 MHz, wide, spike filter on, power, 480 channels, post-FFT gain 500.
            File.WriteAllLines(IniFile, new[] { "#", "#", "#", "28.0", "#", "50.000", "#", "2", "#", "1", "#", "0", "#", "1", "#", "500" });
            byte[] iq = ToneHop(20);
            iq[20] = iq[21] = 255;//A spike on sample 10 of every hop: the file wraps round.
            Start(iq, "");

            Assert.DoesNotContain("Select a gain value", Output);
            // 20 hops of 1.536 MHz from 50 MHz; 24 bins a hop.
            ushort[] sweep = ReadSweep("F 65360000|S 30720000|O 0|C 480|", 480);
            // Each hop's bin 17 holds the tone's power, about (0.2 * 32)^2 / 75 * 500 = 273; the spike, left in,
            // would add 1.8^2 / 75 * 500 = 22 to every bin.
            for (int i = 0; i < 480; i++)
                Assert.InRange(sweep[i], (479 - i) % 24 == 17 ? 200 : 0, (479 - i) % 24 == 17 ? 350 : 5);
        }
    }
}
