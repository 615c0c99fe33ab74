/*
 * Builds, on first use of the class, a proxy assembly compiled from a text template, then forwards
 * four parameterless calls to an instance of it through reflection. The static constructor decides
 * whether the DLL next to the executing assembly must be rebuilt. When it must, it fills the
 * template's placeholders and compiles it. It then loads the DLL and caches the method handles and
 * one proxy object. All of this state is static, so every instance of this class reaches the same
 * proxy object.
 */
using System;




namespace Subassembly
{
   internal class Trench_ForWetUtilities
   {
	   //Reflection Start-------
	   // Subassembly Proxy object is dynamically created out of subassembly's source codes
	   // All subassembly methods are invoked via Reflection
	   // This class acts as wrapper to make dynamically created subassembly object compatible with native object.
	   private static object _subassemblyProxy = null;
	   /// <summary>
	   /// Each handle stays null if the proxy type has no public method of that name, because
	   /// GetMethod returns null rather than throwing.
	   /// </summary>
	   private static System.Reflection.MethodInfo _DrawMethod = null;
	   private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
	   private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
	   private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;
	
	
	
	   /// <summary>
	   /// Runs once per process, before the first use of the class; any exception here surfaces as
	   /// a TypeInitializationException.
	   /// </summary>
	   static Trench_ForWetUtilities()
	   {
	      //Locate Template for Subassembly Proxy
	      System.Reflection.Assembly civilArxAssembly = 
	      System.Reflection.Assembly.GetExecutingAssembly();
	      string civilArxPath = System.IO.Path.GetDirectoryName(civilArxAssembly.Location);
	      const string proxyDllName = "78dde39cb4c944a69445a3c769077377" + "_Proxy.dll";
	      string proxyDllPath = System.IO.Path.Combine(civilArxPath, proxyDllName);
	      //Determine whether recompilation is needed
	      string execPath = System.IO.Path.GetDirectoryName(
	      System.Windows.Forms.Application.ExecutablePath);
	      string proxyTemplateFileName = System.IO.Path.Combine(execPath,"ProxyDllTemplate.tpl");
	      bool needToCompileProxy = false;
	      // The DLL is rebuilt only when it is missing or older than the template; if the DLL
	      // exists but the template does not, the existing DLL is kept.
	      if(System.IO.File.Exists(proxyDllPath) == false)
	      {
	         needToCompileProxy = true;
	      }
	      else
	      {
	         if(System.IO.File.Exists(proxyTemplateFileName) == true)
	         {
	            System.DateTime dllTime = System.IO.File.GetLastWriteTime(proxyDllPath);
	            System.DateTime tempTime = System.IO.File.GetLastWriteTime(proxyTemplateFileName);
	            // For example, a DLL written at 10:00 and a template edited at 10:05 gives dllTime
	            // < tempTime, so the proxy is recompiled.
	            if(dllTime < tempTime)
	            {
	               needToCompileProxy = true;
	            }
	         }
	      }
	      if(needToCompileProxy == true)
	      {
	         string codeTemplateText = System.IO.File.ReadAllText(proxyTemplateFileName);
	         string sourceCodes = codeTemplateText.Replace("%SubassemblyClassName_Proxy%","Trench_ForWetUtilities");
	         sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%","78dde39cb4c944a69445a3c769077377");
	         sourceCodes = sourceCodes.Replace("%Version_Proxy%","13.2.890.0");
	
	         const string assemblySys_Windows_Forms = "System.Windows.Forms.dll";
	         const string assemblySys_CSharp = "Microsoft.CSharp.dll";
	         const string assemblySys = "System.dll";
	         string[] assembliesReferenced = { assemblySys_Windows_Forms,assemblySys_CSharp,assemblySys };
	
	         // The stale DLL is removed before compiling so the output path is written fresh.
	         if (System.IO.File.Exists(proxyDllPath))
	            System.IO.File.Delete(proxyDllPath);
	
	         CompileCodes(sourceCodes,assembliesReferenced,proxyDllPath);
	      }
	      // Loading runs on both paths, so a DLL compiled just now is loaded exactly like one kept
	      // from an earlier run.
	      InitializeMethods(proxyDllPath);
	   }
	
	   static private void InitializeMethods(string dllFile)
	   {
	     try
	     {
	       System.Reflection.Assembly subassemblyAssembly;
	       subassemblyAssembly = System.Reflection.Assembly.LoadFrom(dllFile);
	       // Passing true makes GetType throw when the type is absent, which the catch below hands
	       // on with its cause.
	       System.Type subType = subassemblyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime."+"Trench_ForWetUtilities",true);
	       _DrawMethod = subType.GetMethod("Draw");
	       _GetLogicalNamesMethod = subType.GetMethod("GetLogicalNames");
	       _GetInputParametersMethod = subType.GetMethod("GetInputParameters");
	       _GetOutputParametersMethod = subType.GetMethod("GetOutputParameters");
	       _subassemblyProxy = System.Activator.CreateInstance(subType);
	     }
	     catch(System.Exception e)
	     {
	       throw new System.ApplicationException("Failed to load assembly from "+dllFile+"!", e);
	     }
	   }
	   static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
	   {
	      System.CodeDom.Compiler.CompilerParameters compileParams =
	      new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced,outputDLLPath,true);
	      compileParams.GenerateExecutable = false;
	      // Must generate dll.
	      using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
	      {
	       System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(compileParams, sourceCodes);
	       // Check for errors
	       if(results.Errors.HasErrors == true)
	       {
	         // Every compiler error, one per line, is joined into the message so the whole failure
	         // is visible at once.
	         throw new System.ApplicationException("Failed to compile assembly from source!"+System.Environment.NewLine+
	            System.String.Join(System.Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(results.Errors)));
	       }
	      }
	   }
	   public void Draw()
	   {
	      // A null argument list fits a parameterless method; any return value is dropped, and an
	      // exception thrown by the proxy arrives wrapped in a TargetInvocationException.
	      _DrawMethod.Invoke(_subassemblyProxy, null);
	   }
	
	   public void GetLogicalNames()
	   {
	      _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
	   }
	
	   public void GetOutputParameters()
	   {
	      _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
	   }
	
	   public void GetInputParameters()
	   {
	      // Like the other three wrappers, this relies on the static constructor having set the
	      // handle and the shared proxy object.
	      _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
	   }
	
	//Reflection End---------------
   }
}
