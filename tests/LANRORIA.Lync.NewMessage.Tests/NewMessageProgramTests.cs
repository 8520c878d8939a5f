using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LANRORIA.Lync.NewMessage.Tests
{
    public class NewMessageProgramTests
    {
        static string g_sBin = AppDomain.CurrentDomain.BaseDirectory;
        static string g_sStubs = Path.GetFullPath(Path.Combine(g_sBin, "../../../../../stubs"));

        // Starts the program the way Lync does: its own mono process, with stubs/ (fqsend.exe) on PATH.
        static Process Start(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(g_sBin, "LANRORIA.Lync.NewMessage.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["PATH"] = g_sStubs + ":" + start.EnvironmentVariables["PATH"];
            return Process.Start(start);
        }

        static string Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            string sOutput = Run("/help");

            Assert.Contains("Register Contextmenu: /install /messageType Fax /targetUri sip:bot@company.lan", sOutput);
            Assert.Contains("/searchField: overwrite standard lookup field for address resolution", sOutput);
        }
    }
}
