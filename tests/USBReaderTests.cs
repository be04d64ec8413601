/*
 * Tests drive USBReader against a stub reader program that works on the DS1996.hex memory image in
 * a per-test temporary folder. The constructor fills an 8 KB image with seeded random bytes and
 * writes it there. Run wires up fields and events the way a caller would, then starts a read or
 * write. Each test then checks Result, the output files, the collected messages or ErrorList, and
 * Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ReadEventLog1996.Tests
{
    // USBReader с заглушкой TmDrvApp: иБаттон - образ DS1996.hex в рабочей папке
    public class USBReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so every test gets its own folder. It is passed
        /// to USBReader as the working folder and holds the image.
        /// </summary>
        readonly string workDir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The stub's file name depends on the platform, with the .exe suffix only on Windows.
        /// </summary>
        readonly string readerPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "TmDrvApp.exe" : "TmDrvApp");
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// 0x2000 is 8192 bytes, the whole 8 KB memory.
        /// </summary>
        readonly byte[] image = new byte[0x2000];

        public USBReaderTests()
        {
            // The fixed seed gives the same image on every run.
            new Random(1996).NextBytes(image);
            File.WriteAllBytes(Path.Combine(workDir, "DS1996.hex"), image);
        }

        public void Dispose()
        {
            // The recursive delete also removes the files that the tests wrote.
            Directory.Delete(workDir, true);
        }

        // Как в MainWindow: путь к программе, рабочая папка, поля и события
        USBReader Run(string programPath, string filePath, int offset, int length, bool write)
        {
            USBReader usbReader = new USBReader(programPath, workDir);
            usbReader.FilePath = filePath;
            usbReader.Offset = offset;
            usbReader.Length = length;
            usbReader.MessageReceived += (USBReader sender, string message) =>
            {
                // Adds are locked in case the event is raised on another thread.
                lock (messages) messages.Add(message);
            };
            int exits = 0;
            usbReader.ProcessExit += (USBReader sender) => exits++;

            if (write)
                usbReader.WriteIntoDS1996Async(null);
            else
                usbReader.ReadIntoFileAsync(null);

            // The assert runs straight after the call, so ProcessExit must have fired exactly once
            // before the Async method returns.
            Assert.Equal(1, exits);
            return usbReader;
        }

        [Fact]
        public void ReadingTheIButtonGivesItsWholeMemory()
        {
            string hexPath = Path.Combine(workDir, "read.hex");

            USBReader usbReader = Run(readerPath, hexPath, 0x0000, 0x2000, false);

            Assert.True(usbReader.Result);
            Assert.Equal(image, File.ReadAllBytes(hexPath));
            Assert.Contains("iButton read ok.", messages);
        }

        [Fact]
        public void ProgrammingWritesTheFileAt0x1840AndReadsItBack()
        {
            string binPath = Path.Combine(workDir, "progr.bin");
            string verifyPath = Path.Combine(workDir, "verify.bin");
            // 1632 bytes from 0x1840 (6208) end at 0x1EA0 (7840), inside the 8192-byte image.
            byte[] programming = new byte[1632];
            new Random(82).NextBytes(programming);
            File.WriteAllBytes(binPath, programming);

            Assert.True(Run(readerPath, binPath, 0x1840, 1632, true).Result);
            Assert.True(Run(readerPath, verifyPath, 0x1840, 1632, false).Result);

            Assert.Equal(programming, File.ReadAllBytes(verifyPath));
            byte[] memory = File.ReadAllBytes(Path.Combine(workDir, "DS1996.hex"));
            // Checking the image itself proves the bytes landed at 0x1840, not just that they read
            // back.
            Assert.Equal(programming, memory[0x1840..(0x1840 + 1632)]);
        }

        [Fact]
        public void FailedReadsEndWithTheirErrors()
        {
            string hexPath = Path.Combine(workDir, "read.hex");
            // With no image the stub reports status 2. The test expects USBReader to turn this
            // into an error that starts with the read-failure text.
            File.Delete(Path.Combine(workDir, "DS1996.hex"));

            USBReader noIButton = Run(readerPath, hexPath, 0x0000, 0x2000, false);
            Assert.False(noIButton.Result);
            Assert.Contains(noIButton.ErrorList, error => error.StartsWith("Ошибка чтение иБаттон. Статус"));

            // workDir holds no program file, so the run fails with exactly one error.
            USBReader noProgram = Run(Path.Combine(workDir, "TmDrvApp.exe"), hexPath, 0x0000, 0x2000, false);
            Assert.False(noProgram.Result);
            Assert.Single(noProgram.ErrorList);
        }
    }
}
