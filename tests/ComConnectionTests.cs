using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetSerialWrapper.Tests
{
    public class ComConnectionTests
    {
        static ComConnectionTests()
        {
            // The tests block pool threads that Program does not; without more of them,
            // SerialPort's DataReceived waits about a second for the pool to grow.
            ThreadPool.SetMinThreads(8, 8);
        }

        /// <summary>
        /// A socat pair of pseudo-terminals in a temporary folder: Port, linked as COM9 there, is
        /// the end for the ComConnection, Device the other end, opened by the test as the device.
        /// </summary>
        private sealed class PtyPair : IDisposable
        {
            /// <summary>
            /// Both socat links live in this folder, and Dispose deletes the folder recursively.
            /// </summary>
            private readonly string dir = Directory.CreateTempSubdirectory().FullName;
            private readonly Process socat;
            public readonly string Port;
            public readonly FileStream Device;

            public PtyPair()
            {
                Port = Path.Combine(dir, "COM9");
                string device = Path.Combine(dir, "device");
                socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + device);
                // Polls up to 100 times at 50 ms, about 5 seconds, for socat to create both links;
                // if they still don't exist, the FileStream below throws.
                for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(device)); i++)
                {
                    Thread.Sleep(50);
                }
                // A buffer size of 1 makes FileStream write straight through, so each Send reaches
                // the pty at once.
                Device = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }

            public void Send(string text)
            {
                Device.Write(Encoding.UTF8.GetBytes(text));
            }

            /// <summary>
            /// The device end is closed and socat has exited before the folder holding the links is
            /// deleted.
            /// </summary>
            public void Dispose()
            {
                Device.Dispose();
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ProgramPrintsTheDevicesReplyUntilAKeyIsPressed()
        {
            using var pty = new PtyPair();
            // script gives the program the terminal that Console.ReadKey needs.
            Process program = Process.Start(new ProcessStartInfo("script",
                "-qec " + Path.Combine(AppContext.BaseDirectory, "NetSerialWrapper") + " /dev/null")
            { WorkingDirectory = Path.GetDirectoryName(pty.Port), RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                // Six bytes is the length of "info\r\n". If the program sends that, the reply
                // written back is "reply to info\r\n".
                byte[] received = new byte[6];
                Assert.True(pty.Device.ReadExactlyAsync(received).AsTask().Wait(10000));
                pty.Send("reply to " + Encoding.ASCII.GetString(received));
                string output = "";
                Task<bool> printed = Task.Run(() =>
                {
                    int c;
                    // The check runs before each Read, so the loop stops as soon as the reply
                    // shows up; Read returns -1 at end of stream.
                    while (!output.Contains("reply to info") && (c = program.StandardOutput.Read()) >= 0)
                    {
                        output += (char)c;
                    }
                    return output.Contains("reply to info");
                });
                // The output gathered so far is the assertion message, so a failure shows what the
                // program printed.
                Assert.True(printed.Wait(10000) && printed.Result, output);
                // This "k" stands in for a key press, which should end the program.
                program.StandardInput.Write("k");
                program.StandardInput.Flush();
                Assert.True(program.WaitForExit(10000));
            }
            finally
            {
                // Kills the whole process tree, script and the program it started, whether or not
                // the asserts passed.
                program.Kill(true);
            }
        }

        [Fact]
        public void BuilderOptionsReachThePort()
        {
            using var pty = new PtyPair();
            ComConnection com = new ComConnection.Builder(pty.Port, 19200)
                .WithStopBits(StopBits.Two).WithHandshake(Handshake.RequestToSend).Build();
            com.Connect();
            // stty is read while the port is still open, so it reports the settings the
            // ComConnection applied.
            string stty = Process.Start(new ProcessStartInfo("stty", "-F " + pty.Port + " -a")
            { RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
            com.Close();
            Assert.Contains("speed 19200 baud", stty);
            // stty prints "-cstopb" when the flag is off; requiring start or whitespace before the
            // name rules that form out. The same holds for crtscts, which stands for RTS/CTS flow
            // control.
            Assert.Matches(@"(^|\s)cstopb\s", stty);
            Assert.Matches(@"(^|\s)crtscts\s", stty);
        }

        [Fact]
        public void ConnectOpensOnceAndReportsFailure()
        {
            using var pty = new PtyPair();
            ComConnection com = new ComConnection.Builder(pty.Port, 9600).Build();
            Assert.True(com.Connect());
            // A second Connect on an open connection returns false and does not throw.
            Assert.False(com.Connect());
            com.Close();
            ComConnection missing = new ComConnection.Builder(pty.Port + "-missing", 9600).Build();
            var e = Assert.Throws<ComConnectionException>(() => missing.Connect());
            Assert.StartsWith("Unable to connect to port:", e.Message);
        }

        [Fact]
        public void ExecuteCommandSendsExactlyTheCommand()
        {
            using var pty = new PtyPair();
            ComConnection com = new ComConnection.Builder(pty.Port, 9600).Build();
            // Before Connect, ExecuteCommand is expected to throw a ComConnectionException instead
            // of writing.
            var e = Assert.Throws<ComConnectionException>(() => com.ExecuteCommand("info\r\n"));
            Assert.StartsWith("Exception during ExecuteCommand:", e.Message);
            com.Connect();
            com.ExecuteCommand("info\r\n");
            byte[] received = new byte[6];
            Assert.True(pty.Device.ReadExactlyAsync(received).AsTask().Wait(5000));
            com.Close();
            Assert.Equal("info\r\n", Encoding.ASCII.GetString(received));
        }

        [Fact]
        public void ReadCommandWaitsForTheChunksAsked()
        {
            using var pty = new PtyPair();
            ComConnection com = new ComConnection.Builder(pty.Port, 9600).Build();
            com.Connect();
            AssertReadCommandWaitsForTwoChunks(com, pty);
            // With a count of 0, ReadCommand still returns after the one chunk "ok\r\n".
            Task<string> one = Task.Run(() => com.ReadCommand(0));
            pty.Send("ok\r\n");
            Assert.True(one.Wait(5000));
            Assert.Equal("ok\r\n", one.Result);
            Task<string> latin1 = Task.Run(() => com.ReadCommand(1));
            // Latin-1 encodes é as one byte above 0x7F, which is not valid UTF-8. The test expects
            // ReadCommand(1) to fail on it with a ComConnectionException.
            pty.Device.Write(Encoding.Latin1.GetBytes("café\r\n"));
            // Task.Wait wraps the task's exception in an AggregateException, so the
            // ComConnectionException is its InnerException.
            var e = Assert.Throws<AggregateException>(() => latin1.Wait(5000));
            Assert.StartsWith("Exception during ReadCommand:", Assert.IsType<ComConnectionException>(e.InnerException).Message);
            com.Close();
        }

        [Fact]
        public void ReadCommandWaitsForTheChunksAskedAfterCloseAndConnect()
        {
            // Runs the same two-chunk check after a Close and a second Connect, so reading must
            // still work on the reopened port.
            using var pty = new PtyPair();
            ComConnection com = new ComConnection.Builder(pty.Port, 9600).Build();
            com.Connect();
            com.Close();
            com.Connect();
            AssertReadCommandWaitsForTwoChunks(com, pty);
            com.Close();
        }

        private static void AssertReadCommandWaitsForTwoChunks(ComConnection com, PtyPair pty)
        {
            com.ExecuteCommand("info\r\n");
            Task<string> read = Task.Run(() => com.ReadCommand(2));
            pty.Send("first\r\n");
            // After only one chunk, the read must still be pending at one second.
            Assert.False(read.Wait(1000));
            pty.Send("second\r\n");
            Assert.True(read.Wait(5000));
            // Chunks are joined in arrival order with nothing between them.
            Assert.Equal("first\r\nsecond\r\n", read.Result);
        }

        [Fact]
        public void CloseReportsWhetherItClosed()
        {
            using var pty = new PtyPair();
            ComConnection com = new ComConnection.Builder(pty.Port, 9600).Build();
            com.Connect();
            Assert.True(com.Close());
            // Close on a connection that is already closed returns false.
            Assert.False(com.Close());
        }

        [Fact]
        public void GetDeviceNameLooksUpThePortsName()
        {
            string ports = Path.GetTempFileName();
            // Each line is DeviceID=Name and is split at the first '='. That gives COM9 the name
            // "Robot controller (COM9)".
            File.WriteAllLines(ports, new[] { "COM3=Other device", "COM9=Robot controller (COM9)" });
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT", ports);
            try
            {
                Assert.Equal("Robot controller (COM9)", new ComConnection.Builder("COM9", 9600).Build().GetDeviceName());
                Assert.Equal("Device info of COM7 not found", new ComConnection.Builder("COM7", 9600).Build().GetDeviceName());
            }
            finally
            {
                // The variable is process-wide, so it is cleared to keep other tests from seeing
                // this port list.
                Environment.SetEnvironmentVariable("WIN32_SERIALPORT", null);
                File.Delete(ports);
            }
        }
    }
}
