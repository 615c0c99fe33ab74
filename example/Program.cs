// Stands in for the host program: it loads the subassembly plug-in, creates its class by name and
// makes the host's four calls.
namespace Example
{
   internal static class Program
   {
      private static void Main()
      {
         System.Reflection.Assembly subassemblyAssembly = System.Reflection.Assembly.Load("Subassembly");
         System.Type subassemblyType = subassemblyAssembly.GetType("Subassembly.Trench_ForWetUtilities", true);
         object subassembly = System.Activator.CreateInstance(subassemblyType);
         string[] hostCalls = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
         foreach (string hostCall in hostCalls)
         {
            subassemblyType.GetMethod(hostCall).Invoke(subassembly, null);
         }
      }
   }
}
