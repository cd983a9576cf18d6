/*
 * Evaluates a flat formula made of operands joined by + - * /, working strictly left to right with
 * no operator precedence. Each operand is first looked up by name among the given dimensions
 * (ignoring case), and otherwise parsed as an invariant-culture number. Check confirms there is an
 * odd number of parts and that every operand can be resolved. Evaluate computes the value into
 * Result, which stays NaN until one of the two methods has run.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RVTFabExchange.Import
{
    // § General operators have same priority
    internal class MathParser
    {
        /// <summary>
        /// The capturing group makes Regex.Split keep each operator as its own element. "W+10"
        /// splits into ["W","+","10"], so operands sit at even indices and operators at odd ones.
        /// </summary>
        private const string splitPattern = @"([\+\-\*\/])";
        private double result;
        private string[] args;
        private List<ImpDimension> dimensions;

        public double Result {
            get { return result; }
        }

        public MathParser(string input, List<ImpDimension> dimensions)
        {
            args = Regex.Split(input, splitPattern);
            if (args.Length == 0) throw new Exception("parameter does not seem valid");

            this.dimensions = dimensions;
            result = double.NaN;
        }

        private double GetValue(string arg)
        {
            try {
                arg = arg.Trim();

                // try dims first since name can overlap with value, e.g. name "100" and value is "30" (see duct 568)
                foreach (var dim in dimensions) {
                    if (dim.Name.Equals(arg, StringComparison.OrdinalIgnoreCase)) { return dim.Value; }
                }

                return Convert.ToDouble(arg, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) {
                throw new Exception("Formula argument can't be evaluated to double: " + e.Message);
            }
        }

        private delegate double Operation(double a, double b);

        public Boolean Check()
        {
            // An odd count means n operands and n-1 operators. A leading sign breaks this: "-5"
            // splits into ["", "-", "5"], and the empty first operand fails to convert to a
            // number.
            int remainder;
            Math.DivRem(args.Length, 2, out remainder);
            if (remainder != 1) throw new Exception("It needs an odd argument count for formulas.");

            // Check stores only the first operand in result, not the evaluated value. Operators
            // are not validated here; a bad operator only fails later, in GetDelegate during
            // Evaluate.
            result = GetValue(args[0]);
            for (int i = 1; i + 1 < args.Length; i++, i++) {
                GetValue(args[i + 1]);
            }

            return true;
        }

        public Boolean Evaluate()
        {
            result = GetValue(args[0]);

            // The loop steps two elements at a time, pairing the operator at i with the operand at
            // i+1. "2+3*4" gives (2+3)*4 = 20, not 14. With a dimension W = 10, "W/4" gives 2.5.
            for (int i = 1; i + 1 < args.Length; i++, i++) {
                double arg = GetValue(args[i + 1]);
                result = GetDelegate(args[i]).Invoke(result, arg);
            }

            return true;
        }

        private Operation GetDelegate(string op)
        {
            switch (op) {
                case "+": return Add;
                case "-": return Subtract;
                case "*": return Multiply;
                case "/": return Divide;
            }

            throw new Exception("Invalid operator");
        }

        private double Add(double a, double b)
        {
            return a + b;
        }

        private double Subtract(double a, double b)
        {
            return a - b;
        }

        private double Multiply(double a, double b)
        {
            return a * b;
        }

        private double Divide(double a, double b)
        {
            // A zero divisor throws DivideByZeroException instead of producing infinity or NaN.
            if (0 != b) {
                return a / b;
            }
            else {
                throw new DivideByZeroException();
            }
        }
    }
}
