using System;
using System.IO;
using System.Reflection;

namespace Subassembly
{
    internal class RStO12_Tafel_6_Zeile_1_V2020
    {
        static private object _subassemblyProxy = null;
        static private MethodInfo _DrawMethod = null;
        static private MethodInfo _GetLogicalNamesMethod = null;
        static private MethodInfo _GetInputParametersMethod = null;
        static private MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once per AppDomain, before the first use of this type; an exception escaping it
        /// makes the type unusable for the rest of that AppDomain.
        /// </summary>
        static RStO12_Tafel_6_Zeile_1_V2020()
        {
            // Initialize to nulls
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            InitializeSubassemblyProxy();
        }

        private static void InitializeSubassemblyProxy()
        {
            string loadedDLLFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string compiledDLLWithExtension_Proxy = Path.Combine(loadedDLLFolder, "8d395cb0967c4b03b4f9ddeb354cc3f6_Proxy.dll");

            string windowsFormsFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateCSFile = Path.Combine(windowsFormsFolder, "ProxyDllTemplate.tpl");

            bool templateFileHasChanged = false;

            if (!File.Exists(compiledDLLWithExtension_Proxy))
            {
                templateFileHasChanged = true;
            }
            else
            {
                if (File.Exists(templateCSFile))
                {
                    // Perform last modified timestamp checks
                    DateTime compiledDLLFileLastModifiedTime = File.GetLastWriteTime(compiledDLLWithExtension_Proxy);
                    DateTime templateCSFileLastModifiedTime = File.GetLastWriteTime(templateCSFile);

                    // Has template file changed? Check timestamps.
                    if (compiledDLLFileLastModifiedTime < templateCSFileLastModifiedTime)
                    {
                        templateFileHasChanged = true;
                    }
                }
                // If that template source file isn't there, then we don't
                // need to create a new proxy dll; the existing one is loaded below.
            }

            if (templateFileHasChanged)
            {
                // Read template file, generate C# code, and compile
                string templateSourceCode = File.ReadAllText(templateCSFile);

                // Token replacement is plain text and case-sensitive; a token spelled differently
                // in the template stays in the source and will most likely fail to compile.
                string compiledSourceCode = templateSourceCode.Replace("%SubassemblyClassName_Proxy%", "RStO12_Tafel_6_Zeile_1_V2020");

                // The XamlFileName may not be a safe identifier for the compiler. Hence, we use the compilation ID.
                compiledSourceCode = compiledSourceCode.Replace("%XamlFileName_Proxy%", "8d395cb0967c4b03b4f9ddeb354cc3f6");

                compiledSourceCode = compiledSourceCode.Replace("%Version_Proxy%", "13.0.613.0");

                string[] dependentAssemblies = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                if (File.Exists(compiledDLLWithExtension_Proxy))
                {
                    // The old DLL is removed before compiling so a failed compile leaves no DLL;
                    // the next type load then sees the DLL as missing and tries the rebuild again.
                    File.Delete(compiledDLLWithExtension_Proxy);
                }

                CompileCodes(compiledSourceCode, dependentAssemblies, compiledDLLWithExtension_Proxy);
            }

            // Reached on every path: when the proxy DLL exists and the template is absent, or when
            // the DLL is at least as new as the template, the existing DLL is loaded without
            // rebuilding.
            InitializeMethods(compiledDLLWithExtension_Proxy);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            { 
                // Any failure here (missing DLL, missing type, constructor throwing) is rethrown
                // out of the static constructor, so the real cause appears as the inner exception
                // of the TypeInitializationException.
                Assembly asm = Assembly.LoadFrom(dllFile);
                // The name must match the namespace and class emitted by the template after
                // substitution; passing true makes a mismatch throw.
                Type t = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RStO12_Tafel_6_Zeile_1_V2020", true);

                _DrawMethod = t.GetMethod("Draw");
                _GetLogicalNamesMethod = t.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = t.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = t.GetMethod("GetOutputParameters");

                // Requires a public parameterless constructor on the generated type.
                _subassemblyProxy = Activator.CreateInstance(t);
            }
            catch (Exception)
            {
                // if we fail, the constructor is a good enough location to handle this issue;
                // this is the constructor's last step, so rethrowing skips nothing else.
                throw;
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information; the result is written straight to
            // outputDLLPath rather than kept only in memory.
            System.CodeDom.Compiler.CompilerParameters compilerParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParams.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider codeProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = codeProvider.CompileAssemblyFromSource(compilerParams, sourceCodes);

                if(results.Errors.HasErrors)
                {
                    // Thrown out of the static constructor, so the compiler errors appear as the
                    // inner exception of the TypeInitializationException.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(results.Errors)));
                }
            }
        }

        #region ISubassembly Methods

        /// <summary>
        /// This method is called when the subassembly is being drawn.
        /// </summary>
        public void Draw()
        {
            // The delegated methods are invoked with no arguments, so each must be parameterless
            // in the generated type, or Invoke throws.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// This method is called prior to ISubassembly.Draw() to get all unique lookup table keys (logical names).
        /// Each unique lookup table key (logical name) defines the name of a preview parameter for this subassembly instance.
        /// </summary>
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// This method is called prior to ISubassembly.Draw() to store the current values of the Output Parameters in this runtime instance.
        /// </summary>
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// This method is called after ISubassembly.GetOutputParameters() to store the current values of the Input Parameters in this runtime instance.
        /// </summary>
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        #endregion
    }
}
