// Stand-in for the MaxQuant engine library: the parameter file, the jobs computed from it and the workspace that runs them.
// No mass-spectrometry analysis is done: each job leaves a record of itself in the process folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BaseLibS.Mol;
using MaxQuantLibS.Domains.Peptides.Basic;

namespace MaxQuantLibS.Base
{
    public class MaxQuantParams
    {
        public ParameterGroup[] groups;
        public FastaFileInfo[] fastaFiles = Array.Empty<FastaFileInfo>();
        public FastaFileInfo[] fastaFilesProteogenomics = Array.Empty<FastaFileInfo>();
        public FastaFileInfo[] fastaFilesFirstSearch = Array.Empty<FastaFileInfo>();
        public bool useDotNetCore;

        public string MaxQuantVersion { get; set; }
        public string[] FilePaths { get; set; }
        public int[] ParamGroupIndices { get; set; }
        public string[] Experiments { get; set; }
        public short[] Fractions { get; set; }
        public bool[] Ptms { get; set; }
        public string[] ReferenceChannel { get; set; }
        public int NumThreads { get; set; }
        public bool SendEmail { get; set; }
        public string Name { get; set; }

        public string ProcessFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(FilePaths[0]) ?? "", "combined", "proc"); }
        }

        public void Write(string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(MaxQuantParams)).Serialize(stream, this);
            }
        }

        public static MaxQuantParams Read(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (MaxQuantParams)new XmlSerializer(typeof(MaxQuantParams)).Deserialize(stream);
            }
        }
    }

    public class WorkflowModel
    {
        public WorkflowModel(MaxQuantParams mqpar)
        {
            BasicParams = mqpar;
        }

        public MaxQuantParams BasicParams { get; }

        public List<MaxQuantJob> GetAllJobs(int numThreads, string mqparFile)
        {
            var jobs = new List<MaxQuantJob>();
            foreach (var path in BasicParams.FilePaths)
            {
                jobs.Add(new MaxQuantJob($"Processing {Path.GetFileName(path)}", 1));
            }
            jobs.Add(new MaxQuantJob($"Combining {BasicParams.FilePaths.Length} files", numThreads));
            return jobs;
        }
    }

    public class MaxQuantJob
    {
        public MaxQuantJob(string name, int numThreads)
        {
            Name = name;
            NumThreads = numThreads;
        }

        public string Name { get; }
        public int NumThreads { get; }

        public string GetMessagePrefix()
        {
            return $"{NumThreads}\t{Name}";
        }
    }

    public class MaxQuantWorkspace
    {
        public int numThreads;
        private List<MaxQuantJob> jobs;

        public void SetJobs(List<MaxQuantJob> jobs)
        {
            this.jobs = jobs;
        }

        public void Work(string folder)
        {
            foreach (var job in jobs)
            {
                File.WriteAllText(Path.Combine(folder, job.Name + ".txt"), job.GetMessagePrefix());
            }
        }
    }
}
