/*
 * Evaluates an arithmetic string by compiling it into a small C# method at runtime with CodeDom
 * and calling that method by reflection. A regex first limits the text to whitespace, digits, . ,
 * + - * / % and parentheses, Math.Name identifiers, and a numeric suffix letter placed directly
 * after a digit or dot. Because the text is compiled as C#, C# typing applies: "7/2" is integer
 * division and returns 3, while "7/2.0" returns 3.5.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Microsoft.CSharp;

namespace RVTFabExchange.Import
{
    public class ExpressionCalculator
    {
        private static readonly Regex AllowedExpression = new Regex(
            @"^(?:\s|[0-9.,+\-*/%()]|Math\.[A-Za-z][A-Za-z0-9]*|(?<=[0-9.])[eEdDfFmM])*$");

        private ExpressionCalculator()
        {
        }

        public static double Calculate(string expression)
        {
            // Null input, or input containing any character outside the pattern, is rejected
            // before anything is compiled.
            if (expression == null || !AllowedExpression.IsMatch(expression))
            {
                throw new System.Exception("Can't compile formula.");
            }

            var cp = new CompilerParameters();
            cp.GenerateInMemory = true;
            cp.GenerateExecutable = false;
            cp.ReferencedAssemblies.Add("System.dll");
            // The expression becomes the body of a return statement in a method returning double,
            // so any int or float result is widened to double. A decimal result such as "1m" has
            // no implicit conversion to double and fails to compile.
            var text = "using System; " +
                       "class CalcClass {"
                       + "    public double eval()"
                       + "    {"
                       + "        return " + expression + ";"
                       + "    }"
                       + "}";

            var provider = new CSharpCodeProvider();
            var results = provider.CompileAssemblyFromSource(cp, text);
            // The first entry in Errors is thrown, whether it is an error or a warning, so only
            // that one message reaches the caller.
            foreach (CompilerError e in results.Errors)
            {
                throw new System.Exception(e.ErrorText);
            }

            if (results.Errors.Count == 0 && results.CompiledAssembly != null)
            {
                double value = 0;

                try
                {
                    results.CompiledAssembly.GetTypes();
                    var calc = results.CompiledAssembly.GetType("CalcClass");

                    if (calc != null)
                    {
                        var meth = calc.GetMethod("eval");
                        var obj = System.Activator.CreateInstance(calc);
                        value = (double)meth.Invoke(obj, null);
                    }
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
                return value;
            }
            throw new System.Exception("Can't compile formula.");
        }
    }
}
