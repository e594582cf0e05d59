// Stand-in for SharePoint's SPSecurity: code run with elevated privileges opens site collections as the
// system account, which reads every list.
using System;

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic]
        internal static bool elevated;

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            bool outer = elevated;
            elevated = true;
            try
            {
                secureCode();
            }
            finally
            {
                elevated = outer;
            }
        }
    }
}
