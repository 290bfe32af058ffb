/*
 * Runs the zenc entry point in-process with Console output captured and checks its exit codes (0
 * on success, 1 for usage, 3 for errors), its messages and the files it writes. xUnit creates a
 * fresh instance of the class for each test, so the constructor makes a new temporary directory
 * holding a known input file and Dispose deletes it. Tests then compress or encrypt that file,
 * check the extension of the result, and use AssertRestores to turn the result back into the
 * original bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Xunit;

// The tests redirect Console, so none of them may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zenc.Tests
{
    public class ZencTests : IDisposable
    {
        private readonly string sDir = Path.Combine(Path.GetTempPath(), "zenc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A 15-byte line repeated 2000 times gives 30000 bytes of highly repetitive text, so a
        /// compressed result is expected to be smaller than the input.
        /// </summary>
        private readonly byte[] byInput = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("zenc test line\n", 2000)));
        private readonly string sFile;

        public ZencTests()
        {
            Directory.CreateDirectory(sDir);
            sFile = Path.Combine(sDir, "notes.txt");
            File.WriteAllBytes(sFile, byInput);
        }

        public void Dispose()
        {
            Directory.Delete(sDir, true);
        }

        // Runs the program's own entry point and gives back its exit code and what it printed.
        private static (int iExit, string sOut) Run(params string[] args)
        {
            TextWriter lOld = Console.Out;
            StringWriter lOut = new StringWriter();
            Console.SetOut(lOut);
            try
            {
                // Main takes the arguments as one string[] parameter, so the array is wrapped in
                // an object[]; the cast to int requires an entry point that returns its exit code.
                int iExit = (int)typeof(ZipEncrypter).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (iExit, lOut.ToString());
            }
            finally
            {
                // Restored in finally so a run that throws does not leave later tests writing into
                // this StringWriter.
                Console.SetOut(lOld);
            }
        }

        // Moves the original away, restores sProcessed and checks the bytes that come back.
        private void AssertRestores(string sProcessed, params string[] args)
        {
            // Without the move the original would still sit at sFile, so the final comparison
            // could pass without any restore having been written.
            File.Move(sFile, sFile + ".orig");
            Assert.Equal(0, Run(args.Append(sProcessed).ToArray()).iExit);
            Assert.Equal(byInput, File.ReadAllBytes(sFile));
        }

        [Fact]
        public void CompressWritesZpencAndRestores()
        {
            Assert.Equal((0, ""), Run("/c", sFile));
            string sZipped = sFile + ".zpenc";
            Assert.True(new FileInfo(sZipped).Length < byInput.Length);
            AssertRestores(sZipped);
        }

        [Fact]
        public void DeleteRemovesInputOnlyAfterSuccess()
        {
            Assert.Equal(0, Run("/c", "/d", sFile).iExit);
            Assert.False(File.Exists(sFile));
            Assert.True(File.Exists(sFile + ".zpenc"));

            File.WriteAllBytes(sFile, byInput);
            // Without /c or /p the run fails with exit 3, and the input must still be there, so /d
            // deletes only after processing has succeeded.
            Assert.Equal(3, Run("/d", sFile).iExit);
            Assert.True(File.Exists(sFile));
        }

        [Fact]
        public void UsageExitsOne()
        {
            (int iExit, string sOut) = Run("/?");
            Assert.Equal(1, iExit);
            Assert.Contains("zenc [/p:password /c /d] inputFile", sOut);
            Assert.DoesNotContain("terminated", sOut);

            (iExit, sOut) = Run();
            Assert.Equal(1, iExit);
            Assert.Contains("Usage:", sOut);
            Assert.Contains("zenc: invalid command line; terminated", sOut);
        }

        [Fact]
        public void ErrorsPrintMessageAndExitThree()
        {
            Assert.Equal((3, "zenc: input file does not exist; terminated" + Environment.NewLine), Run("/c", Path.Combine(sDir, "none.txt")));
            Assert.Contains("zenc: cannot copy unprocessed file", Run(sFile).sOut);
            // Called with no options the target name is the input's own, which must survive.
            Assert.ThrowsAny<Exception>(() => ZipEncrypter.ZipEncryptFile(sFile, ZipEncrypter.EOptions.None));
            Assert.Equal(byInput, File.ReadAllBytes(sFile));
            // Running /c on an already compressed file is expected to fail rather than process it
            // again.
            Assert.Equal(0, Run("/c", sFile).iExit);
            (int iExit, string sOut) = Run("/c", sFile + ".zpenc");
            Assert.Equal(3, iExit);
            Assert.Contains("zenc: cannot change encryption/compression flags", sOut);
        }

        [Fact]
        public void CommandLineRules()
        {
            // A whole word in capitals picks its first letter; the input is an absolute path,
            // which must not be taken for an option.
            Assert.Equal(0, Run("/COMPRESS", sFile).iExit);
            Assert.True(File.Exists(sFile + ".zpenc"));

            Assert.Equal(1, Run("/x", sFile).iExit);

            (int iExit, string sOut) = Run("/p", sFile);
            Assert.Equal(3, iExit);
            Assert.Contains("password length must be >= 8 characters", sOut);
        }

        [Fact]
        public void PasswordWritesZencAndRestores()
        {
            Assert.Equal(0, Run("/p:secret123", sFile).iExit);
            string sEncrypted = sFile + ".zenc";
            Assert.NotEqual(byInput, File.ReadAllBytes(sEncrypted));
            AssertRestores(sEncrypted, "/p:secret123");
        }

        [Fact]
        public void PasswordAndCompressWritesZpzencAndRestores()
        {
            Assert.Equal(0, Run("/p:secret123", "/c", sFile).iExit);
            string sEncrypted = sFile + ".zpzenc";
            Assert.True(new FileInfo(sEncrypted).Length < byInput.Length);
            AssertRestores(sEncrypted, "/p:secret123");
        }

        [Fact]
        public void RestoreErrors()
        {
            Assert.Equal(0, Run("/p:secret123", sFile).iExit);
            File.Delete(sFile);

            (int iExit, string sOut) = Run("/p:wrong1234", sFile + ".zenc");
            Assert.Equal(3, iExit);
            Assert.StartsWith("zenc: ", sOut);
            Assert.False(File.Exists(sFile));

            (iExit, sOut) = Run(sFile + ".zenc");
            Assert.Equal(3, iExit);
            Assert.Contains("zenc: ZipEncryptHandler: missing password; terminated", sOut);
        }
    }
}
