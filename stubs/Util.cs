// Stand-in for the MaxQuant engine library: checks of this machine and folder helpers.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MaxQuantLibS.Util
{
    public static class MaxQuantUtils
    {
        public static bool DotNetCore21Installed()
        {
            var runtimes = Path.GetDirectoryName(Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory()));
            return Directory.GetDirectories(runtimes, "2.1.*").Length > 0;
        }

        public static string GetDotNetCoreMessage()
        {
            return "The parameter file sets useDotNetCore, but .NET Core 2.1 is not installed. Install the .NET Core 2.1 runtime or set useDotNetCore to false.";
        }

        public static bool XgboostDllRunsFine()
        {
            return NativeLibrary.TryLoad("xgboost", out _);
        }

        public static string GetXgboostMessage()
        {
            return "The native xgboost library could not be loaded. It is needed for the processing.";
        }
    }

    public static class FileUtils
    {
        public static bool IsUnix()
        {
            return !OperatingSystem.IsWindows();
        }

        public static void Rmdir(string folder)
        {
            Directory.Delete(folder, true);
        }
    }
}
