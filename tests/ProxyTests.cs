/*
 * Runs the example host as a separate mono process in a fresh temporary folder and checks its
 * output and the proxy DLL it leaves behind. Each test copies the built example, plug-in and
 * template into that folder, runs the host one or more times, and expects one line per host call,
 * in order. Between runs the tests edit, re-date or delete the template to see whether the proxy
 * is reused or rebuilt. Dispose removes the folder.
 */
namespace Tests
{
   // The wrapper's static constructor runs once a process, so each test runs the built example
   // with mono in a host folder of its own.
   public class ProxyTests : System.IDisposable
   {
      /// <summary>
      /// Each expected line is a host call name, a space and this text, e.g. "Draw " followed by
      /// it, optionally after a prefix.
      /// </summary>
      private const string FilledValues = "Trench_ForWetUtilities 78dde39cb4c944a69445a3c769077377 13.2.890.0";
      /// <summary>
      /// Kept in the same order as the calls in the example's Main, since output lines are compared
      /// in order.
      /// </summary>
      private static readonly string[] HostCalls = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
      private readonly string _hostFolder;
      private readonly string _templatePath;
      private readonly string _proxyDllPath;

      public ProxyTests()
      {
         string builtFolder = System.AppDomain.CurrentDomain.BaseDirectory;
         // A random folder gives every test a start with no proxy DLL.
         _hostFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
         System.IO.Directory.CreateDirectory(_hostFolder);
         foreach (string fileName in new string[] { "Example.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
         {
            System.IO.File.Copy(System.IO.Path.Combine(builtFolder, fileName), System.IO.Path.Combine(_hostFolder, fileName));
         }
         _templatePath = System.IO.Path.Combine(_hostFolder, "ProxyDllTemplate.tpl");
         // Where the tests expect the proxy to appear after the first run.
         _proxyDllPath = System.IO.Path.Combine(_hostFolder, "78dde39cb4c944a69445a3c769077377_Proxy.dll");
      }

      public void Dispose()
      {
         System.IO.Directory.Delete(_hostFolder, true);
      }

      private int RunHost(out string output, out string errors)
      {
         System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("mono", "Example.exe");
         startInfo.WorkingDirectory = _hostFolder;
         startInfo.UseShellExecute = false;
         startInfo.RedirectStandardOutput = true;
         startInfo.RedirectStandardError = true;
         using (System.Diagnostics.Process host = System.Diagnostics.Process.Start(startInfo))
         {
            // Reading standard error asynchronously while standard output is read to the end keeps
            // the host from blocking on a full error pipe.
            System.Threading.Tasks.Task<string> errorsRead = host.StandardError.ReadToEndAsync();
            output = host.StandardOutput.ReadToEnd();
            errors = errorsRead.Result;
            host.WaitForExit();
            return host.ExitCode;
         }
      }

      private void AssertHostPrints(string linePrefix)
      {
         string output, errors;
         // On a nonzero exit the failure message is the host's standard error.
         Xunit.Assert.True(RunHost(out output, out errors) == 0, errors);
         string[] expected = System.Array.ConvertAll(HostCalls, hostCall => linePrefix + hostCall + " " + FilledValues);
         // RemoveEmptyEntries drops the empty piece after the final newline, so exactly four lines
         // must remain.
         Xunit.Assert.Equal(expected, output.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
      }

      [Xunit.Fact]
      public void FourCallsPrintTheFilledValuesInOrder()
      {
         AssertHostPrints("");
         Xunit.Assert.True(System.IO.File.Exists(_proxyDllPath));
      }

      [Xunit.Fact]
      public void ProxyIsKeptForATemplateAsOldAndRebuiltForANewerOne()
      {
         AssertHostPrints("");
         // Prefixing every WriteLine text with "Rebuilt " shows which proxy actually ran.
         string ownTemplate = System.IO.File.ReadAllText(_templatePath).Replace("WriteLine(\"", "WriteLine(\"Rebuilt ");
         System.IO.File.WriteAllText(_templatePath, ownTemplate);
         System.DateTime proxyTime = new System.DateTime(2026, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
         System.IO.File.SetLastWriteTimeUtc(_proxyDllPath, proxyTime);
         // Equal times mean the template is not newer, so the old proxy is expected to stay and
         // the lines carry no prefix.
         System.IO.File.SetLastWriteTimeUtc(_templatePath, proxyTime);
         AssertHostPrints("");
         // A template one minute newer is expected to force a rebuild, so the prefix appears.
         System.IO.File.SetLastWriteTimeUtc(_templatePath, proxyTime.AddMinutes(1));
         AssertHostPrints("Rebuilt ");
      }

      [Xunit.Fact]
      public void ProxyWithNoTemplateIsLoadedAsItStands()
      {
         AssertHostPrints("");
         // With no template, the proxy from the first run must still load.
         System.IO.File.Delete(_templatePath);
         AssertHostPrints("");
      }

      [Xunit.Fact]
      public void TemplateThatDoesNotCompileStopsTheLoad()
      {
         // The unclosed brace cannot compile, and the fresh folder holds no earlier proxy to fall
         // back on.
         System.IO.File.WriteAllText(_templatePath, "public class %SubassemblyClassName_Proxy% {");
         string output, errors;
         Xunit.Assert.NotEqual(0, RunHost(out output, out errors));
         Xunit.Assert.Contains("Failed to compile assembly from source!", errors);
      }
   }
}
