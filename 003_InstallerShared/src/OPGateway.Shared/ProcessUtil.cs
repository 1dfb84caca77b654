using System;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class ProcessUtil
    {
        public static void SetConsoleWindowVisibility(bool visible, string title) { throw new NotImplementedException(); }
        public static string ExecuteCommand(string commandLine) { throw new NotImplementedException(); }
        public static void ExecuteCommandNoTimeout(string commandLine) { throw new NotImplementedException(); }
        public static int RunProcessCommandWaitForExit(string fileName, string arguments) { throw new NotImplementedException(); }
    }
}
