/*
 * Exercises the command-line entry point CommandLine.Run from start to finish against the stub
 * engine. The tests check its exit codes, the help text on standard error, the job table that
 * --dryrun prints on standard output, and the files the stub jobs leave in the process folder. A
 * static constructor redirects the console once into two shared StringWriters, and each test
 * instance clears them before it runs. Most tests build a parameter file through Mqpar, which
 * creates a template with --create, edits it in memory and writes it back, so each run starts from
 * the defaults of the stub parameter classes.
 */
using System;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MaxQuantLibS.Base;
using MaxQuantLibS.Util;
using Xunit;

namespace MaxQuantCmd.Tests
{
    // All jobs in one class: they share the console, so they must not run in parallel.
    public class JobTests : IDisposable
    {
        private static readonly StringWriter Out = new StringWriter();
        private static readonly StringWriter Err = new StringWriter();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty temp folder.
        /// Dispose deletes the folder again.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// This runs once, before the first instance. After that, the console output of every test
        /// lands in the same two static writers.
        /// </summary>
        static JobTests()
        {
            Console.SetOut(Out);
            Console.SetError(Err);
        }

        public JobTests()
        {
            // Emptying the builders drops what earlier tests wrote, so Out.ToString() and
            // Err.ToString() in a test see only that test's own output.
            Out.GetStringBuilder().Clear();
            Err.GetStringBuilder().Clear();
        }

        public void Dispose()
        {
            // The recursive delete also removes the combined/proc folder that full runs create
            // under dir.
            Directory.Delete(dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// This always writes mqpar.xml in the temp folder, so a test can call it only once. A
        /// second call would run --create on an existing file, which is expected to return 1 and
        /// fail the assert.
        /// </summary>
        private string Mqpar(Action<MaxQuantParams> edit)
        {
            var path = PathOf("mqpar.xml");
            Assert.Equal(0, CommandLine.Run(new[] { "--create", path }));
            var mqpar = MaxQuantParams.Read(path);
            edit(mqpar);
            mqpar.Write(path);
            return path;
        }

        /// <summary>
        /// Only Out is cleared here, not Err. Splitting with RemoveEmptyEntries keeps a trailing
        /// newline from adding a blank row. The first row is the column header.
        /// </summary>
        private string[] DryRunRows(params string[] args)
        {
            Out.GetStringBuilder().Clear();
            Assert.Equal(0, CommandLine.Run(args.Append("--dryrun").ToArray()));
            return Out.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void HelpShowsOptionsAndExamplesAndNeedsMqpar()
        {
            Assert.Equal(1, CommandLine.Run(new[] { "--help" }));
            var help = Err.ToString();
            Assert.Contains("--partial-processing-end", help);
            Assert.Contains("Complete run of an existing mqpar.xml file", help);
            Assert.Contains("Print job ids/names table", help);
            Assert.Contains("--partial-processing=2 mqpar.xml", help);
            Assert.Contains("--changeFolder=", help);
            // Running with no arguments at all is expected to be refused with exit code 1, the
            // same as --help.
            Assert.Equal(1, CommandLine.Run(new string[0]));
        }

        [Fact]
        public void CreateWritesATemplateThatRunsAndRefusesAnExistingFile()
        {
            var path = PathOf("new.xml");
            Assert.Equal(0, CommandLine.Run(new[] { "--create", path }));
            // The three rows are the header plus two jobs, so the template holds one raw file. The
            // stub makes one processing job per file plus one combining job.
            Assert.Equal(3, DryRunRows(path).Length);
            Assert.Equal(1, CommandLine.Run(new[] { "--create", path }));
        }

        [Fact]
        public void DryRunListsTheJobsFromTo()
        {
            var mqpar = Mqpar(p => p.FilePaths = new[] { PathOf("a.raw"), PathOf("b.raw") });
            Assert.Equal(new[] { "id\tnumber of threads\tjob name", "1\t1\tProcessing a.raw", "2\t1\tProcessing b.raw", "3\t1\tCombining 2 files" }, DryRunRows(mqpar));
            // With -p 2 and -e 2 only job 2 is listed, so both bounds are inclusive ids counted
            // from 1. The header row is still printed.
            Assert.Equal(new[] { "id\tnumber of threads\tjob name", "1\t1\tProcessing b.raw" }, DryRunRows(mqpar, "-p", "2", "-e", "2"));
        }

        [Fact]
        public void RunRemakesTheProcessFolderAndRunsTheJobsFromTo()
        {
            var mqpar = Mqpar(p => p.FilePaths = new[] { PathOf("a.raw"), PathOf("b.raw") });
            var proc = Path.Combine(dir, "combined", "proc");
            Assert.Equal(0, CommandLine.Run(new[] { mqpar }));
            Assert.Equal(3, Directory.GetFiles(proc).Length);
            Assert.Equal(0, CommandLine.Run(new[] { mqpar, "-p", "2", "-e", "2" }));
            // After the second run only the file of job 2 may remain. The first run's three files
            // must therefore be removed before the jobs run, not merely overwritten.
            Assert.Equal(new[] { Path.Combine(proc, "Processing b.raw.txt") }, Directory.GetFiles(proc));
        }

        [Fact]
        public void ChangeFolderMovesEveryFastaAndRawPath()
        {
            var path = Mqpar(p =>
            {
                // The paths mix Windows and Unix styles. Whatever the current platform, only each
                // file name is expected to survive the move.
                p.FilePaths = new[] { @"C:\data\a.raw", "/data/b.raw" };
                p.fastaFilesProteogenomics = new[] { new FastaFileInfo(@"D:\db\p.fasta") };
                p.fastaFilesFirstSearch = new[] { new FastaFileInfo("/db/f.fasta") };
            });
            var fasta = Directory.CreateDirectory(PathOf("fasta")).FullName;
            var raw = Directory.CreateDirectory(PathOf("raw")).FullName;
            var changed = PathOf("changed.xml");

            // The first three calls are expected to be refused in turn: the raw folder argument is
            // missing, the raw folder does not exist, and the output path equals the input file.
            Assert.Equal(1, CommandLine.Run(new[] { path, "-f", changed, fasta }));
            Assert.Equal(1, CommandLine.Run(new[] { path, "-f", changed, fasta, PathOf("missing") }));
            Assert.Equal(1, CommandLine.Run(new[] { path, "-f", path, fasta, raw }));
            Assert.Equal(0, CommandLine.Run(new[] { path, "-f", changed, fasta, raw }));

            var mqpar = MaxQuantParams.Read(changed);
            // This test never set fastaFiles, so example.fasta comes from the template written by
            // --create.
            Assert.Equal(Path.Combine(fasta, "example.fasta"), mqpar.fastaFiles[0].fastaFilePath);
            Assert.Equal(Path.Combine(fasta, "p.fasta"), mqpar.fastaFilesProteogenomics[0].fastaFilePath);
            Assert.Equal(Path.Combine(fasta, "f.fasta"), mqpar.fastaFilesFirstSearch[0].fastaFilePath);
            Assert.Equal(new[] { Path.Combine(raw, "a.raw"), Path.Combine(raw, "b.raw") }, mqpar.FilePaths);
        }

        [Fact]
        public void MissingMalformedOrUnrunnableMqparIsRefused()
        {
            Assert.Equal(1, CommandLine.Run(new[] { PathOf("missing.xml") }));
            // The XML is unclosed, so reading it fails. The run is expected to return 1 and print
            // the message checked below.
            File.WriteAllText(PathOf("bad.xml"), "<MaxQuantParams><groups>");
            Assert.Equal(1, CommandLine.Run(new[] { PathOf("bad.xml") }));
            Assert.Contains("Could not read MaxQuant parameter file", Err.ToString());
            var path = Mqpar(p => p.useDotNetCore = true);
            // The expected exit code depends on the machine: 0 where a 2.1 runtime folder is
            // found, otherwise 1. The check is expected to apply even on a dry run.
            Assert.Equal(MaxQuantUtils.DotNetCore21Installed() ? 0 : 1, CommandLine.Run(new[] { path, "--dryrun" }));
        }
    }
}
