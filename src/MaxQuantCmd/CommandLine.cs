/*
 * Parses the command-line arguments for an mqpar.xml parameter file and runs one of four modes:
 * creating a template parameter file, writing a new parameter file with moved fasta and raw paths,
 * printing the table of selected jobs, or running the selected jobs. The CommandLine parser
 * library fills Options, and the public Run turns a parse failure into exit code 1; otherwise it
 * passes the option values to the private Run, whose result becomes the exit code through
 * Program.Main. The private Run checks the modes in a fixed order: template creation happens
 * before the file is read, then the environment checks run, then the folder change, then the job
 * range is sliced, then the dry run, and finally execution. GetFileName and IsWindowsPath take the
 * last segment of a path that may have been written on either platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using MaxQuantLibS.Base;
using MaxQuantLibS.Domains.Peptides.Basic;
using MaxQuantLibS.Util;

namespace MaxQuantCmd
{
    /// <summary>
    /// Bound by the parser from the arguments. The positional mqpar path is required, and the int
    /// switches have defaults, so unset options still reach Run with defined values.
    /// </summary>
    class Options
    {
        [Value(0, Required = true, MetaName = "mqpar", HelpText = "Path to the mqpar.xml file. If you do not have an mqpar.xml, you can generate one using the MaxQuant GUI or use --create option.")]
        public string MqParFile { get; set; }

        /// <summary>
        /// One-based start id. Run subtracts one and clamps the result to at least zero, so zero or
        /// negative values start at the first job.
        /// </summary>
        [Option('p', "partial-processing", Default = 1, HelpText = "Start processing from the specified job id. Can be used to continue/redo parts of the processing. Job id's can be obtained in the MaxQuant GUI partial processing view or from --dryrun option. The first job id is 1.")]
        public int PartialProcessing { get; set; }

        /// <summary>
        /// The int.MaxValue default means through the last job, because Run clamps the end to the
        /// job count.
        /// </summary>
        [Option('e', "partial-processing-end", Default = int.MaxValue, HelpText = "Finish processing at the specified job id. 1-based indexing is used.")]
        public int PartialProcessingEnd { get; set; }
  
        [Option('n', "dryrun", HelpText = "Print job ids and job names table.")]
        public bool IsDryRun { get; set; }

        [Option('c', "create", HelpText = "Create a template of MaxQuant parameter file.")]
        public bool Create { get; set; }

        /// <summary>
        /// Run rejects any count of values other than zero or three.
        /// </summary>
        [Option('f', "changeFolder", Default = null, HelpText = "Change folder location for fasta and raw files (presuming all raw files are in the same folder). Expecting three locations separated by space. 1) path to the mqpar file 2) path to the fasta file(s) 3) path to the raw files.")]
        public IEnumerable<string> ChangeFolder { get; set; }

        /// <summary>
        /// Shown in the help text the parser generates, where each Options instance is rendered
        /// back into an argument line.
        /// </summary>
        [Usage(ApplicationAlias = "MaxQuantCmd.exe")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Complete run of an existing mqpar.xml file", new Options { MqParFile = "mqpar.xml" });
                yield return new Example("Print job ids/names table", new Options { MqParFile = "mqpar.xml", IsDryRun = true });
                yield return new Example("Rerunning second and third parts of the analysis", UnParserSettings.WithUseEqualTokenOnly(), new Options { MqParFile = "mqpar.xml", PartialProcessing = 2, PartialProcessingEnd = 3});
                yield return new Example("Changing folder location for fasta files and raw files for a given mqpar file", UnParserSettings.WithUseEqualTokenOnly(), new Options { MqParFile = "mqpar.xml", ChangeFolder = new [] {"<new mqpar.xml>", "<new folder with fasta files>", "<new folder with raw files>" }});
            }
        }
    }

    public class CommandLine
    {
        /// <summary>
        /// code starts at 0 and is overwritten by whichever callback fires: 1 when parsing fails,
        /// otherwise the private Run's result.
        /// </summary>
        public static int Run(string[] args)
        {
            var code = 0;
            Parser.Default.ParseArguments<Options>(args)
                .WithNotParsed(errs => { code = 1; })
                .WithParsed(options =>
                {
                    // ChangeFolder is turned into an array, or stays null if the parser left it
                    // null.
                    code = Run(
                        options.MqParFile,
                        options.PartialProcessing,
                        options.PartialProcessingEnd,
                        options.IsDryRun,
                        options.Create,
                        options.ChangeFolder?.ToArray()
                    );
                });

            // Waits for a key only when a debugger is attached, so the console stays visible;
            // normal runs return at once.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.WriteLine("Press any key to exit");
                Console.ReadKey();
            }

            return code;
        }
        /// <summary>
        /// Returns 0 on success and 1 on each handled failure. The mqpar path is made absolute
        /// first, so the messages and the job setup both see the full path.
        /// </summary>
        private static int Run(string mqparFile, int partialProcessingFrom, int partialProcessingTo, bool isDryRun, bool createTemplate, string[] changeFolder)
        {
            mqparFile = Path.GetFullPath(mqparFile);
            
            // Handled before the existence check below, because here the file must not exist yet.
            if (createTemplate)
            {
                if (File.Exists(mqparFile))
                {
                    Console.Error.WriteLine($"MaxQuant parameter file '{mqparFile}' already exists.");
                    return 1;
                }

                // Builds a single parameter group from the default group parameters and fills the
                // global parameters with their defaults.
                var maxQuantParams = new MaxQuantParams
                {
                    groups = new[] { WorkflowModelGroupParams.GetGroupParams(WorkflowModelGroupParams.GetGroupParameters()) }
                };
                WorkflowModelGlobalParams.UpdateParameters(WorkflowModelGlobalParams.GetGlobalParameters(), maxQuantParams);
                //Workflow-specific
                maxQuantParams.fastaFiles = new[] { new BaseLibS.Mol.FastaFileInfo("example.fasta") };
                //BasicParameters
                maxQuantParams.MaxQuantVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Each per-file array has exactly one entry, so the single example raw file lines
                // up at index 0 in every array.
                maxQuantParams.FilePaths = new[] { "file.example.RAW" };
                maxQuantParams.ParamGroupIndices = new int[1];
                maxQuantParams.Experiments = new[] { "experiment.example" };
                maxQuantParams.Fractions = new[] { short.MaxValue };
                maxQuantParams.Ptms = new bool[1];
                maxQuantParams.ReferenceChannel = new[] { "" };
                maxQuantParams.NumThreads = 1;
                maxQuantParams.SendEmail = false;
                maxQuantParams.Name = "templateSession";
                maxQuantParams.Write(mqparFile);

                Console.Error.WriteLine($"Template of the MaxQuant parameter file '{mqparFile}' is created.");
                return 0;
            }

            // Every later mode needs an existing, readable parameter file.
            if (!File.Exists(mqparFile))
            {
                Console.Error.WriteLine($"Could not find MaxQuant parameter file '{mqparFile}'.");
                return 1;
            }

            MaxQuantParams mqpar;
            try
            {
                mqpar = MaxQuantParams.Read(mqparFile);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Could not read MaxQuant parameter file '{mqparFile}'.");
                Console.Error.WriteLine(e);
                return 1;
            }

            // Comes after reading because it depends on the useDotNetCore flag stored in the file.
            if (mqpar.useDotNetCore && !MaxQuantUtils.DotNetCore21Installed())
            {
                Console.Error.WriteLine(MaxQuantUtils.GetDotNetCoreMessage());
                return 1;
            }

            //Only needed on windows, as its only used during the processing and
            //running this test on Linux is time consuming
            if(!FileUtils.IsUnix() && !MaxQuantUtils.XgboostDllRunsFine())
            {
                Console.Error.WriteLine(MaxQuantUtils.GetXgboostMessage());
                return 1;
            }

            // Folder change writes a new parameter file with moved paths and returns without
            // running any job; the file at mqparFile is left as it was. An empty array falls
            // through to normal processing.
            if (changeFolder != null && changeFolder.Length > 0)
            {
                if (changeFolder.Length != 3)
                {
                    Console.Error.WriteLine("ChangeFolder: expect 3 parameters");
                    return 1;
                }

                // The target file must not exist, so an existing parameter file is never
                // overwritten.
                var mqParPath =  Path.GetFullPath(changeFolder[0]);
                if (File.Exists(mqParPath))
                {
                    Console.Error.WriteLine($"ChangeFolder: MaxQuant parameter file '{mqParPath}' already exists.");
                    return 1;
                }

                var fastaFolder =  Path.GetFullPath(changeFolder[1]);
                if (!Directory.Exists(fastaFolder))
                {
                    Console.Error.WriteLine($"ChangeFolder: a new folder with FASTA files  '{fastaFolder}' doesn't exists.");
                    return 1;
                }

                var rawFolder =  Path.GetFullPath(changeFolder[2]);
                if (!Directory.Exists(rawFolder))
                {
                    Console.Error.WriteLine($"ChangeFolder: a new folder with RAW files '{rawFolder}' doesn't exists.");
                    return 1;
                }

                // Only the file name of each path is kept and joined to the new folder. For
                // example, C:\data\db.fasta read on Unix with folder /new/fasta becomes
                // /new/fasta/db.fasta.
                foreach (var fa in mqpar.fastaFiles)
                    fa.fastaFilePath = Path.Combine(fastaFolder, GetFileName(fa.fastaFilePath) ?? throw new InvalidOperationException());
                foreach (var fa in mqpar.fastaFilesProteogenomics)
                    fa.fastaFilePath = Path.Combine(fastaFolder, GetFileName(fa.fastaFilePath) ?? throw new InvalidOperationException());
                foreach (var fa in mqpar.fastaFilesFirstSearch)
                    fa.fastaFilePath = Path.Combine(fastaFolder, GetFileName(fa.fastaFilePath) ?? throw new InvalidOperationException());
                // All raw files go into the one raw folder, whatever folders they were in before.
                for (var i = 0; i < mqpar.FilePaths.Length; i++)
                    mqpar.FilePaths[i] = Path.Combine(rawFolder, GetFileName(mqpar.FilePaths[i]) ?? throw new InvalidOperationException());
                mqpar.Write(mqParPath);
                Console.Error.WriteLine($"ChangeFolder: The new MaxQuant parameter file '{mqParPath}' is created.");

                return 0;
            }

            var wf = new WorkflowModel(mqpar);
            var jobs = wf.GetAllJobs(wf.BasicParams.NumThreads, mqparFile);
            // Converts the 1-based ids to indices. With 10 jobs and -p 2 -e 3, from=1 and to=2, so
            // GetRange(1, 2) selects jobs 2 and 3. With the defaults, from=0 and to=min(9,
            // int.MaxValue-1)=9, so all ten jobs are selected.
            partialProcessingFrom--;
            partialProcessingTo--;
            partialProcessingFrom = Math.Max(partialProcessingFrom, 0);
            partialProcessingTo = Math.Min(jobs.Count - 1, partialProcessingTo);
            // An end before the start means run to the last job. For example, -p 5 -e 3 with 10
            // jobs gives from=4 and to=2, which is reset to 9, so jobs 5 to 10 run.
            if (partialProcessingTo < partialProcessingFrom)
            {
                partialProcessingTo = jobs.Count - 1;
            }
            jobs = jobs.GetRange(partialProcessingFrom, partialProcessingTo - partialProcessingFrom + 1);

            if (isDryRun)
            {
                // Dry run. Writes a table of Job ID and Job title to the command line.
                Console.WriteLine(string.Join("\t", new[] { "id", "number of threads", "job name" }));
                // Ids count from 1 within the selected range, not from the start of the full job
                // list.
                for (var i = 0; i < jobs.Count; i++)
                {
                    Console.WriteLine(string.Join("\t", new[]
                    {
                        (i + 1).ToString(),
                        jobs[i].GetMessagePrefix()
                    }));
                }
                return 0;
            }

            // The process folder is deleted and then recreated, so each run starts from an empty
            // folder. A failed delete stops the run with code 1 before any job starts.
            var folder = wf.BasicParams.ProcessFolder;
            if (Directory.Exists(folder))
            {
                try
                {
                    FileUtils.Rmdir(folder);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine($"Cannot delete folder {folder}. Please make sure no other processes are accessing it.");
                    return 1;
                }
            }
            // No folder is created when the process folder setting is null or empty.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
 
            // The workspace receives the sliced jobs and the thread count before Work is called.
            var workSpace = new MaxQuantWorkspace();
            workSpace.SetJobs(jobs);
            workSpace.numThreads = wf.BasicParams.NumThreads;
            workSpace.Work(folder);

            return 0;
        }
        /// <summary>
        /// Path.GetFileName splits only on the current platform's separators, so a path written on
        /// the other platform is cut at its last separator by hand. When no separator is found,
        /// LastIndexOf returns -1 and the whole string is returned. For example, C:\raw\a.RAW on
        /// Unix gives a.RAW.
        /// </summary>
        private static string GetFileName(string path)
        {
            if (FileUtils.IsUnix() && IsWindowsPath(path))
            {
                return path.Substring(path.LastIndexOf("\\", StringComparison.Ordinal) + 1);
            }

            if (!FileUtils.IsUnix() && !IsWindowsPath(path))
            {
                return path.Substring(path.LastIndexOf("/", StringComparison.Ordinal) + 1);
            }

            return Path.GetFileName(path);
        }

        /// <summary>
        /// Any backslash in the path marks it as a Windows path.
        /// </summary>
        private static bool IsWindowsPath(string path)
        {
            return path.Contains("\\");
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Writes the exception to standard error and rethrows it, so the process still ends on an
        /// unhandled exception.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                return CommandLine.Run(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.ToString());
                throw;
            }
        }
    }
}
