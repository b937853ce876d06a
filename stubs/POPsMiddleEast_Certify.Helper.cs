// Stand-in for the POPsMiddleEast_Certify.Helper namespace, the registration (licence) check: it
// always refuses, so GetInfo() returns no registration.
using System;
using System.Data;

namespace POPsMiddleEast_Certify.Helper
{
    public enum RegType { Company, LANCompany }

    public class RegInfo
    {
        public RegType Type { get; }
        public string Product_Key { get; }
    }

    public static class ActiviationHelper
    {
        public static void Init(string postype, Func<string, DataTable> select, Func<string, int> exec)
        {
        }

        public static RegInfo GetInfo() => null;
    }
}
