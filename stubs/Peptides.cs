// Stand-in for the MaxQuant engine library: the default parameters that a new parameter file starts from.
using MaxQuantLibS.Base;

namespace MaxQuantLibS.Domains.Peptides.Basic
{
    public class ParameterGroup
    {
    }

    public class GlobalParameters
    {
        public bool useDotNetCore;
    }

    public static class WorkflowModelGroupParams
    {
        public static ParameterGroup GetGroupParameters()
        {
            return new ParameterGroup();
        }

        public static ParameterGroup GetGroupParams(ParameterGroup parameters)
        {
            return parameters;
        }
    }

    public static class WorkflowModelGlobalParams
    {
        public static GlobalParameters GetGlobalParameters()
        {
            return new GlobalParameters();
        }

        public static void UpdateParameters(GlobalParameters parameters, MaxQuantParams mqpar)
        {
            mqpar.useDotNetCore = parameters.useDotNetCore;
        }
    }
}
