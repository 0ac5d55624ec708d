/*
 * Detects Mono by whether the runtime resolves the Mono.Runtime type.
 */
using System;

namespace Intel.DAL.MasterFrame.Utils
{
    public static class ProcessUtils
    {
        public static bool IsRunningInMono
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }
    }
}
