/*
 * These tests run Records.exe under mono and check how it fails. Run passes the arguments, reads
 * each output line as a JSON object and returns the exit code. AssertFailed checks the failure
 * shape each test expects: a bad argument list, a missing or malformed request file, or a request
 * written by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using TextResources;
using Xunit;

namespace Tests
{
    public class RecordsTests
    {
        // Runs Records.exe as the main program does: one argument, JSON lines out, an exit code.
        private static (int code, List<Dictionary<string, object>> lines) Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Records.exe");
            // Arguments are joined with single spaces and no quoting, so a path containing a space
            // would arrive as two arguments.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit; waiting first could deadlock if
                // the child filled the pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                var json = new JavaScriptSerializer();
                var lines = new List<Dictionary<string, object>>();
                // Empty pieces are dropped, so a trailing newline adds no line; any other piece
                // that is not a JSON object makes Deserialize throw.
                foreach (string line in output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    lines.Add(json.Deserialize<Dictionary<string, object>>(line));
                return (process.ExitCode, lines);
            }
        }

        private static void AssertFailed((int code, List<Dictionary<string, object>> lines) run, string kind, string message)
        {
            // A failure must exit with 1 and print exactly two lines. The first carries type, kind
            // and message, and only the type of the second is checked.
            Assert.Equal(1, run.code);
            Assert.Equal(2, run.lines.Count);
            Assert.Equal(StringTable.GetString066(), run.lines[0]["type"]);
            Assert.Equal(kind, run.lines[0]["kind"]);
            Assert.Equal(message, run.lines[0]["message"]);
            Assert.Equal(StringTable.GetString069(), run.lines[1]["type"]);
        }

        [Fact]
        public void RequestMadeByHandStopsAtTheHiddenIdEntry()
        {
            // The request's keys are entries of the hidden table, so no request made by hand holds
            // the id: it reads as no GUID, whatever the file says.
            string request = Path.GetTempFileName();
            File.WriteAllText(request, "{\"request\":\"" + Guid.NewGuid() + "\"}");
            try { AssertFailed(Run(request), StringTable.GetString000(), StringTable.GetString003()); }
            finally { File.Delete(request); }
        }

        [Fact]
        public void ArgumentsThatAreNotOneAbsolutePathAreRejected()
        {
            // No argument, a relative path and two paths all give the same kind and message.
            AssertFailed(Run(), StringTable.GetString000(), StringTable.GetString001());
            AssertFailed(Run("relative.json"), StringTable.GetString000(), StringTable.GetString001());
            AssertFailed(Run("/a.json", "/b.json"), StringTable.GetString000(), StringTable.GetString001());
        }

        [Fact]
        public void UnreadableRequestFileIsAnUnexpectedFailure()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            // A missing file and text that is not JSON give the same kind and message, taken from
            // table entries other than those for the argument errors.
            AssertFailed(Run(missing), StringTable.GetString068(), StringTable.GetString067());
            string broken = Path.GetTempFileName();
            File.WriteAllText(broken, "{ not json");
            try { AssertFailed(Run(broken), StringTable.GetString068(), StringTable.GetString067()); }
            finally { File.Delete(broken); }
        }
    }
}
