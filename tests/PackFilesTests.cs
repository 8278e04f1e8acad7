/*
 * Exercises the PackFiles command-line tool end to end by launching its built DLL through dotnet
 * in a temporary folder, writing input files there, and checking the exit code, stdout, stderr and
 * the bytes of the output file. Run captures the process output, Write creates the inputs, and
 * Read decodes header fields of the packed image in either byte order. The packing cases pin down
 * the header layout: a 2-byte entry count at the destination address, then one 10-byte entry per
 * file, holding a 2-byte ID, a 4-byte offset and a 4-byte length, with the file data after the
 * header.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PackFiles.Tests
{
    /// <summary>
    /// Runs the built PackFiles.dll as a user does, in a temporary folder holding the test's files.
    /// </summary>
    public class PackFilesTests : IDisposable
    {
        /// <summary>
        /// Each test class instance gets its own folder, and Dispose removes it recursively along
        /// with every file the tool wrote there.
        /// </summary>
        private readonly string m_dir = Directory.CreateTempSubdirectory("packfiles").FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private (int Code, string Out, string Err) Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = m_dir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PackFiles.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            using Process process = Process.Start(info);
            // Stdout is read asynchronously while stderr is read synchronously, so neither
            // redirected pipe can fill up and block the child while the other is being drained.
            var stdout = process.StandardOutput.ReadToEndAsync();
            string stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stdout.Result, stderr);
        }

        private void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(m_dir, name), text);
        }

        /// <summary>
        /// Combines size bytes starting at at into an unsigned value; bytes 0x01, 0x02 give 0x0102
        /// big-endian and 0x0201 little-endian.
        /// </summary>
        private static uint Read(byte[] bytes, int at, int size, bool bigEndian)
        {
            uint value = 0;
            for (int i = 0; i < size; i++)
                value |= (uint)bytes[at + i] << (8 * (bigEndian ? size - 1 - i : i));
            return value;
        }

        /// <summary>
        /// No arguments, the help switch, and a call with no output file all print usage and exit
        /// with 1.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("/?")]
        [InlineData("list.txt", "0x100")]
        public void ShowsUsage(params string[] args)
        {
            var run = Run(args);

            Assert.Contains("Usage:", run.Out);
            Assert.Equal(1, run.Code);
        }

        [Fact]
        public void ShowsVersion()
        {
            var run = Run("/V");

            Assert.Contains("Version: 1.3", run.Out);
            // The version request also exits with 1, as usage does.
            Assert.Equal(1, run.Code);
        }

        /// <summary>
        /// Decimal 256 and hex 0x100 name the same address; with no switch, or with -LittleEndian,
        /// the fields are little-endian.
        /// </summary>
        [Theory]
        [InlineData(false, null, "0x100")]
        [InlineData(false, "-LittleEndian", "0x100")]
        [InlineData(true, "-BigEndian", "256")]
        public void PacksListedFilesBehindHeader(bool bigEndian, string byteOrder, string address)
        {
            Write("a.bin", "ABCDE");
            Write("b.bin", "123");
            // The list holds a comment line, a hex ID followed by a space and a decimal ID
            // followed by a tab, so both ID forms and both separators get parsed.
            Write("list.txt", "// boot images\n0x1A a.bin\n5\tb.bin\n");
            // Prefilling rom.bin with 0xEE lets the test check that bytes before the destination
            // address are left unchanged.
            byte[] old = Enumerable.Repeat((byte)0xEE, 0x120).ToArray();
            File.WriteAllBytes(Path.Combine(m_dir, "rom.bin"), old);

            var run = byteOrder == null ? Run("list.txt", address, "rom.bin") : Run(byteOrder, "list.txt", address, "rom.bin");

            Assert.Equal(0, run.Code);
            Assert.Contains("Total length:", run.Out);
            byte[] rom = File.ReadAllBytes(Path.Combine(m_dir, "rom.bin"));
            Assert.Equal(old.Take(0x100), rom.Take(0x100));
            Assert.Equal(2u, Read(rom, 0x100, 2, bigEndian));
            // The header is 2 + 2 * 10 = 0x16 bytes, so data starts at 0x100 + 0x16 = 0x116;
            // a.bin's 5 bytes sit there and b.bin's 3 bytes follow at 0x11B, since offsets are
            // absolute positions in the image.
            uint[] expected = { 0x1A, 0x116, 5, 5, 0x11B, 3 };
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(expected[3 * i], Read(rom, 0x102 + 10 * i, 2, bigEndian));
                Assert.Equal(expected[3 * i + 1], Read(rom, 0x104 + 10 * i, 4, bigEndian));
                Assert.Equal(expected[3 * i + 2], Read(rom, 0x108 + 10 * i, 4, bigEndian));
            }
            Assert.Equal("ABCDE123", System.Text.Encoding.ASCII.GetString(rom, 0x116, 8));
        }

        [Theory]
        [InlineData("0xG1 a.bin", "0", "File ID error!")]
        [InlineData("1 missing.bin", "0", "Error: Source file not exist!")]
        [InlineData("1 a.bin", "0xZZ", "Wrong destination address format")]
        [InlineData(null, "0", "File list not exist!")]
        public void ReportsBadRun(string listLine, string address, string message)
        {
            Write("a.bin", "ABCDE");
            if (listLine != null)
                Write("list.txt", listLine + "\n");

            var run = Run("list.txt", address, "rom.bin");

            // Each failure writes its message to stderr and usage to stdout, and the run exits
            // with 1.
            Assert.Contains(message, run.Err);
            Assert.Contains("Usage:", run.Out);
            Assert.Equal(1, run.Code);
        }

        [Fact]
        public void SignedDecimalIdWrapsToUShort()
        {
            Write("a.bin", "A");
            Write("list.txt", "-1 a.bin\n");

            var run = Run("list.txt", "0", "rom.bin");

            Assert.Equal(0, run.Code);
            // At address 0 the count occupies bytes 0–1 and the first ID bytes 2–3, where -1 ends
            // up stored as 0xFFFF.
            Assert.Equal(0xFFFFu, Read(File.ReadAllBytes(Path.Combine(m_dir, "rom.bin")), 2, 2, false));
        }

        [Theory]
        [InlineData("0x1A")]
        [InlineData("123")]
        public void IdWithoutPathIsReported(string listLine)
        {
            // A line with an ID but no path is reported as a missing source file.
            Write("list.txt", listLine + "\n");

            var run = Run("list.txt", "0", "rom.bin");

            Assert.Contains("Error: Source file not exist!", run.Err);
            Assert.Equal(1, run.Code);
        }
    }
}
