/*
 * Turns a C# expression over a float array named noises into a callable delegate. It splices the
 * expression into a template class, compiles that in memory with Roslyn and loads the resulting
 * assembly.
 */
using System;
using System.IO;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using System.Reflection;

namespace Sweet_Transit.Compiler
{
	public static class SmartOneLiners
	{
		private static string raw_code = @"
      public class BinaryFunction
      {
          public static float Function(float[] noises)
          {
              return func_xy;
          }
      }";

		public static System.Func<float[], float> CreateFunction(string function)
		{
			// Every occurrence of the placeholder is replaced, so the input "noises[0] * 2" yields
			// "return noises[0] * 2;".
			string code = raw_code.Replace("func_xy", function);

			SyntaxTree syntaxTree = CSharpSyntaxTree.ParseText(code);
			// The only reference is the assembly holding object, so the expression can use only
			// types found there.
			CSharpCompilation compilation = CSharpCompilation.Create(
				"AssemblyName",
				new[] { syntaxTree },
				new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
				new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

			Assembly assembly;
			using (var ms = new MemoryStream())
			{
				EmitResult result = compilation.Emit(ms);

				// Any compile error ends here with an exception that carries no diagnostics.
				if (!result.Success)
				{
					throw new System.Exception();
				}

				assembly = Assembly.Load(ms.ToArray());
			}

			var calculatorType = assembly.GetType("BinaryFunction");
			var method = calculatorType.GetMethod("Function", new Type[] { typeof(float[]) });

			// The delegate binds directly to the compiled static method.
			return (System.Func<float[], float>)method.CreateDelegate(typeof(System.Func<float[], float>));
		}
	}
}
