/*
 * Each test copies the host stub, the subassembly library and its proxy template into its own
 * temporary folder, runs the host under mono in a separate process, and checks the combined output
 * and exit code. By editing the template's text or its timestamp, the tests cover the
 * subassembly's proxy handling: the first build, a rebuild when the template is newer, reuse when
 * the template is absent, a compile failure and a load failure. xUnit creates a new instance for
 * each test, so no two tests share a folder, and Dispose removes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class SubassemblyTests : IDisposable
    {
        /// <summary>
        /// Suffix that each forwarded host call is expected to print after the method name,
        /// starting with a space.
        /// </summary>
        private const string Values = " RStO12_Tafel_6_Zeile_1_V2020 8d395cb0967c4b03b4f9ddeb354cc3f6 13.0.613.0";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private string Template => Path.Combine(_folder, "ProxyDllTemplate.tpl");

        /// <summary>
        /// Path where the proxy build is expected to write its output; the tests check whether this
        /// file exists.
        /// </summary>
        private string ProxyDll => Path.Combine(_folder, "8d395cb0967c4b03b4f9ddeb354cc3f6_Proxy.dll");

        public SubassemblyTests()
        {
            Directory.CreateDirectory(_folder);
            foreach (string file in new[] { "CadHost.exe", "RStO12_Tafel_6_Zeile_1_V2020.dll", "ProxyDllTemplate.tpl" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_folder, file));
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Starts the host in its own process, as the class loads its proxy once per AppDomain.
        private string Start(int expectedExitCode = 0)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "CadHost.exe")
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill up and stall the child process.
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd() + error;
                process.WaitForExit();
                // The whole output is the failure message, so a wrong exit code shows the host's
                // own errors.
                Assert.True(expectedExitCode == process.ExitCode, output);
                return output;
            }
        }

        private void EditTemplate(string oldText, string newText)
        {
            File.WriteAllText(Template, File.ReadAllText(Template).Replace(oldText, newText));
        }

        [Fact]
        public void FirstLoadBuildsTheProxyAndForwardsTheHostsCallsInOrder()
        {
            string expected = string.Join(Environment.NewLine, "GetLogicalNames" + Values, "GetOutputParameters" + Values, "GetInputParameters" + Values, "Draw" + Values);

            Assert.Equal(expected, Start().Trim());
            Assert.True(File.Exists(ProxyDll));
        }

        [Fact]
        public void TheProxyIsRebuiltOnlyWhenTheTemplateIsNewer()
        {
            Start();
            // Adds a marker to each printed line, so the output shows whether the old proxy or a
            // rebuilt one ran.
            EditTemplate("method + \" ", "method + \" changed ");

            // With the template an hour older than the proxy, the proxy is reused; an hour newer,
            // it is rebuilt and prints "Draw changed".
            File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddHours(-1));
            Assert.DoesNotContain("changed", Start());

            File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddHours(1));
            Assert.Contains("Draw changed" + Values, Start());
        }

        [Fact]
        public void TheProxyIsReusedWhenTheTemplateIsAbsent()
        {
            Start();
            File.Delete(Template);

            // Four lines, one for each host call, show that the existing proxy still runs without
            // the template.
            Assert.Equal(4, Start().Trim().Split('\n').Length);
        }

        [Fact]
        public void AMisspelledTokenFailsTheCompileWithTheCompilersErrors()
        {
            // An unknown token is left unreplaced, so the generated source cannot compile: the run
            // exits with 1 and writes no proxy.
            EditTemplate("public class %SubassemblyClassName_Proxy%", "public class %SubassemblyClassName_Proxi%");

            string output = Start(1);

            Assert.Contains("Failed to compile assembly from source!", output);
            Assert.Contains("error CS", output);
            Assert.False(File.Exists(ProxyDll));
        }

        [Fact]
        public void AnotherNamespaceFailsTheLoadWithItsCause()
        {
            // Moves the generated class into another namespace, so the proxy compiles but its type
            // is not found; no call may be forwarded.
            EditTemplate("namespace ", "namespace Other.");

            string output = Start(1);

            Assert.Contains("TypeLoadException", output);
            Assert.DoesNotContain("NullReferenceException", output);
            Assert.DoesNotContain("GetLogicalNames" + Values, output);
        }
    }
}
