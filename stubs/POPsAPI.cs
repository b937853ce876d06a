// Stand-in for the POPsAPI and POPsAPI.Common namespaces: Init only keeps its configuration.
namespace POPsAPI
{
    public static class Initializer
    {
        public class ApiConfig
        {
            public int DpTimeout { get; set; }
        }

        public static ApiConfig Config { get; private set; }

        public static void Init(ApiConfig config, bool option, Common.OrdCommon common, object extra) => Config = config;
    }
}

namespace POPsAPI.Common
{
    public class OrdCommon
    {
    }
}
