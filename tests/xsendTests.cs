/*
 * Integration tests that run the built xsend.dll through dotnet as a child process and check its
 * printed output, its exit code and the bytes that cross a socat-linked pseudo-terminal pair.
 * Tests that need a line call OpenLine, then Start, then WaitForPortOpen before the far end
 * speaks. Finish collects stdout under a deadline. xUnit builds a new instance for each test, so
 * each test gets its own temp directory, which Dispose removes after killing socat.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace xsend.tests
{
    // Runs the built xsend as a user does, each test that needs a line on a socat pseudo-terminal pair of its own
    // (ttyA for xsend, ttyB for the receiving end).
    public class xsendTests : IDisposable
    {
        /// <summary>
        /// Also xsend's working directory, so the relative names "in.bin", "ttyA" and "out.bin"
        /// resolve inside it.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("xsend").FullName;
        /// <summary>
        /// Stays null in tests that never call OpenLine, which is why Dispose checks it.
        /// </summary>
        private Process line;

        public void Dispose()
        {
            if (line != null && !line.HasExited)
                line.Kill();
            Directory.Delete(dir, true);
        }

        private string InDir(string name)
        {
            return Path.Combine(dir, name);
        }

        // Link two pseudo-terminals, the null-modem cable
        private void OpenLine()
        {
            line = Process.Start("socat", $"pty,raw,echo=0,link={InDir("ttyA")} pty,raw,echo=0,link={InDir("ttyB")}");
            // Polls up to 100 times 50 ms, about 5 s, for both links. If socat is slower, it
            // returns anyway and the test fails later.
            for (int i = 0; i < 100 && !(File.Exists(InDir("ttyA")) && File.Exists(InDir("ttyB"))); i++)
                Thread.Sleep(50);
        }

        private Process Start(string file, params string[] args)
        {
            string[] command = { Path.Combine(AppContext.BaseDirectory, "xsend.dll"), file };
            // Stdout is redirected so Finish can read it; the file and port arguments are passed
            // as given.
            return Process.Start(new ProcessStartInfo("dotnet", command.Concat(args)) { WorkingDirectory = dir, RedirectStandardOutput = true });
        }

        // Wait until xsend holds ttyA open: what comes before that is dropped
        private void WaitForPortOpen(Process xsend)
        {
            // ttyA is a link to the pty device, and /proc/<pid>/fd entries link to open files, so
            // a match means xsend has the port open. This is Linux only.
            string tty = new FileInfo(InDir("ttyA")).LinkTarget;
            // Up to 200 times 50 ms, about 10 s. If no match is found it falls through without
            // failing.
            for (int i = 0; i < 200; i++)
            {
                foreach (string fd in Directory.GetFiles($"/proc/{xsend.Id}/fd"))
                {
                    if (new FileInfo(fd).LinkTarget == tty)
                    {
                        Thread.Sleep(200);
                        return;
                    }
                }
                Thread.Sleep(50);
            }
        }

        private static string Finish(Process xsend, int timeout_seconds)
        {
            // ReadToEnd completes when xsend closes stdout. Past the deadline, WaitAsync faults
            // and .Result throws, failing the test instead of hanging.
            string output = xsend.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(timeout_seconds)).Result;
            xsend.WaitForExit();
            return output;
        }

        private byte[] MakeFile(string name, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes the content repeatable for a given size.
            new Random(length).NextBytes(data);
            File.WriteAllBytes(InDir(name), data);
            return data;
        }

        [Fact]
        public void Send_reaches_rx_padded_to_whole_blocks()
        {
            byte[] data = MakeFile("in.bin", 3000);
            OpenLine();
            Process xsend = Start("in.bin", "ttyA");
            WaitForPortOpen(xsend);

            // -t 3 lets socat linger 3 s after one side ends; rx -c receives in CRC mode into
            // out.bin.
            string[] receiver = { "-t", "3", "FILE:ttyB,raw,echo=0", "EXEC:rx -c out.bin" };
            Process rx = Process.Start(new ProcessStartInfo("socat", receiver) { WorkingDirectory = dir });

            string output = Finish(xsend, 60);
            Assert.True(rx.WaitForExit(30000));
            Assert.Equal(0, xsend.ExitCode);
            Assert.Contains("\nComplete", output);
            // 3000 bytes fill three 1024-byte blocks, 3072 bytes, so 72 bytes of 0x1A padding
            // follow the data.
            Assert.Equal(data.Concat(Enumerable.Repeat((byte)0x1A, 3072 - 3000)), File.ReadAllBytes(InDir("out.bin")));
        }

        [Fact]
        public void Missing_or_locked_file_is_a_file_error()
        {
            // No line is opened, so xsend must fail on the file before touching the port.
            Process xsend = Start("nosuch.bin", "ttyA");
            string output = Finish(xsend, 30);
            Assert.Contains("File nosuch.bin not found", output);
            Assert.Equal(255, xsend.ExitCode);

            MakeFile("in.bin", 100);
            // FileShare.None holds the file exclusively while xsend runs, so the file exists but
            // cannot be opened.
            using (new FileStream(InDir("in.bin"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                xsend = Start("in.bin", "ttyA");
                Assert.Contains("\nFile error", Finish(xsend, 30));
                Assert.Equal(255, xsend.ExitCode);
            }
        }

        [Fact]
        public void Port_that_cannot_open_is_a_port_error()
        {
            MakeFile("in.bin", 100);
            // The parent directory does not exist, so opening the port must fail.
            Process xsend = Start("in.bin", InDir("nosuch/tty"));
            Assert.Contains("\nPort error", Finish(xsend, 30));
            Assert.Equal(255, xsend.ExitCode);
        }

        [Fact]
        public void Ten_NAKs_cancel_with_a_timeout()
        {
            MakeFile("in.bin", 100);
            OpenLine();
            Process xsend = Start("in.bin", "ttyA");
            WaitForPortOpen(xsend);

            using SerialPort receiver = new SerialPort(InDir("ttyB")) { ReadTimeout = 10000 };
            receiver.Open();
            // "C" asks the sender for CRC-mode blocks.
            receiver.Write("C");
            byte[] block = new byte[1029];         // STX, sequence, its complement, 1024 data bytes and the CRC
            for (int tries = 0; tries < 10; tries++)
            {
                receiver.BaseStream.ReadExactly(block);
                // Every retry must repeat block 1: sequence 1 and its complement 255 - 1 = 254.
                Assert.Equal(new byte[] { 2, 1, 254 }, block.Take(3));
                receiver.Write(new byte[] { 21 }, 0, 1);       // NAK
            }
            byte[] cancel = new byte[8];
            // After the tenth NAK, eight CAN bytes are expected.
            receiver.BaseStream.ReadExactly(cancel);

            Assert.All(cancel, ch => Assert.Equal(24, ch));    // CAN
            Assert.Contains("\nTimeout", Finish(xsend, 30));
        }

        [Fact]
        public void No_receiver_times_out_after_the_start_wait()
        {
            MakeFile("in.bin", 100);
            OpenLine();
            Stopwatch clock = Stopwatch.StartNew();
            Process xsend = Start("in.bin", "ttyA");
            Assert.Contains("\nTimeout", Finish(xsend, 60));
            // Nothing answers on ttyB, so xsend must wait at least 14 s for a start signal before
            // giving up.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(14));
        }

        [Fact]
        public void Settings_the_port_refuses_show_the_usage()
        {
            MakeFile("in.bin", 100);
            // The extra "0" argument must produce the usage text; the exit code is not checked
            // here.
            Process xsend = Start("in.bin", "ttyA", "0");
            Assert.Contains("Usage: xsend <file> <port>", Finish(xsend, 30));
        }
    }
}
