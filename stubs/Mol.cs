// Stand-in for the MaxQuant engine library: a FASTA file named in the parameter file.
namespace BaseLibS.Mol
{
    public class FastaFileInfo
    {
        public string fastaFilePath;

        public FastaFileInfo()
        {
        }

        public FastaFileInfo(string fastaFilePath)
        {
            this.fastaFilePath = fastaFilePath;
        }
    }
}
