using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Globalization;

namespace IconCtrl
{

    /// <summary>
    /// Binding converter: a parameter containing '$' is read as an infix expression, and anything
    /// else as RPN. The bound value is the input, and the result comes back as invariant-culture
    /// text.
    /// </summary>
    public class Calc : IValueConverter
    {
        public object Convert(object value, Type targetType,
          object parameter, CultureInfo culture)
        {
            double a1;
            string parm = (string)parameter;

            if (parm.Contains("$"))
            {
                Calculator calc = new Calculator();
                a1 = calc.Calculate(null, (string)value, parm);
            }
            else
            {
                RPNCalculator calc = new RPNCalculator();
                a1 = calc.Calculate(null, (string)value, parm);
            }
            
            return a1.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// The reversal always reads the parameter as RPN.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
         object parameter, CultureInfo culture)
        {
            RPNCalculator calc = new RPNCalculator();
            return calc.ReverseCalculate(null, (string)value, (string)parameter);
        }
    }

    public class MCalc : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {

            // Any non-string first value, such as one from a binding not yet resolved, gives 0.
            if (!(values[0] is string))
                return (0d);

            string parm = (string)parameter;

            if (parm.Contains("$"))
            {
                Calculator calc = new Calculator();
                return calc.Calculate(values, "", parm);
            }
            else
            {
                RPNCalculator calc = new RPNCalculator();
                return calc.Calculate(values, "", parm);
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    //==========================================================================
    public class RPNCalculator
    {
        /// <summary>
        /// Fixed four-deep stack: an expression may hold at most four operands at once, and a fifth
        /// push throws.
        /// </summary>
        double[] _stack;
        int _sp;
        //------------------------------------------------------------------
        // Public
        //------------------------------------------------------------------
        public RPNCalculator()
        {
            _stack = new double[4];
            // -1 means empty. It is not reset in Calculate, so each instance serves one
            // evaluation; the converters create a new one per call.
            _sp = -1;
        }

        //------------------------------------------------------------------
        // Calculate
        //
        // To calculate the specified expression, bindings must be specified in order 
        //------------------------------------------------------------------
        public double Calculate(object[] values, string value, string expr)
        {
            double a1 = 0;
            // With no values, the bound value is pushed first, so "2 *" applied to "10" gives 20.
            // When values are given, a1 stays 0.
            if (values == null)
            {
                if (String.IsNullOrEmpty(value))
                    return 0d;
                else
                {
                    //push a value onto internal stack
                    _stack[++_sp] = Double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
                    a1 = _stack[0];
                }
            }
            else if (String.IsNullOrEmpty(expr))
                return 0d;

            // Tokens are split on single spaces. Two spaces in a row give an empty token, which
            // fails to parse.
            string[] e = expr.Split(' '); //seperate each expr

            for (int i = 0; i < e.Length; i++)
            {
                #region switch (e[i])
                switch (e[i])
                {
                    #region case "*"
                    case "*":   //pop _stack, multiply and push the result back into stack
                        double r = _stack[_sp--];
                        // Operators act as second-from-top op top: "10 2 -" gives 8, and "10 2 /"
                        // gives 5.
                        _stack[_sp] *= r;
                        break;
                    #endregion
                    #region case "+"
                    case "+":   //pop _stack, add and push the result back into stack
                        double p = _stack[_sp--];
                        _stack[_sp] += p;
                        break;
                    #endregion
                    #region case "-"
                    case "-":   //pop _stack, subtract and push the result back into _stack
                        double d = _stack[_sp--];
                        _stack[_sp] -= d;
                        break;
                    #endregion
                    #region case "/"
                    case "/":   //pop _stack, divide and push the result back into _stack
                        double a = _stack[_sp--];
                        _stack[_sp] /= a;
                        break;
                    #endregion
                    #region case "@"
                    // "@" pushes the bound value again: "@ 2 *" on "10" leaves 10 and 20, and 20
                    // is returned.
                    case "@":
                        //a1 is the first value from the expression bindings
                        //We need to put this value on the stack if it is placed directly next to the '@'
                        _stack[++_sp] = a1;
                        break;
                    #endregion
                    #region default
                    default:
                        if (e[i].StartsWith("@"))
                        {
                            //get the binding corresponding to this index
                            //do not forget to use the 'i - 1' 
                            int j = Int32.Parse(e[i].Substring(1));
                            // "@N" is one-based into values and needs values to be non-null. An
                            // index outside 1..Length pushes nothing, so a following operator
                            // works on what remains.
                            if (j > 0 && j <= values.Length)
                            {
                                string s = (string)values[j - 1];
                                double v = 0d;
                                if (!String.IsNullOrEmpty(s))
                                    v = Double.Parse(s, CultureInfo.InvariantCulture.NumberFormat);
                                //push binding value on to the _stack
                                _stack[++_sp] = v;
                            }
                        }
                        else
                            _stack[++_sp] = Double.Parse(e[i], CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    #endregion
                }
                #endregion
            }

            // Only the top is returned, and anything left below it is ignored.
            return _stack[_sp];
        }


        /// <summary>
        /// Inverse of Calculate for a single bound value. Tokens are read right to left, and each
        /// operator is remembered until the operand to its left, whose inverse is then applied to
        /// the running value. "2 *" on "20" gives 10, and "2 -" on "8" gives 10.
        /// </summary>
        public double ReverseCalculate(object [] values, string value, string expr)
        {
            if (values == null)
            {
                if (String.IsNullOrEmpty(value))
                    return 0d;
                else
                {
                    //push a value onto internal stack
                    _stack[++_sp] = Double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
                }
            }

            // The following code performs Right to Left evaluation of the RPN string
            // Its main purpose is to provide the reverse calc "ConvertBack" capability where
            // we need to generate binding results for expressions that contain mulitple bindings values.

            string oper = "";
            string[] e = expr.Split(' '); //seperate each expr

            for (int i = (e.Length - 1); i >= 0; i--)
            {
                #region switch (e[i])
                switch (e[i])
                {
                    #region case "*"
                    case "*":
                        oper = e[i];
                        break;
                    #endregion
                    #region case "+"
                    case "+":
                        oper = e[i];
                        break;
                    #endregion
                    #region case "-"
                    case "-":
                        oper = e[i];
                        break;
                    #endregion
                    #region case "/"
                    case "/":
                        oper = e[i];
                        break;
                    #endregion
                    #region case "@"
                    case "@":   //the value itself: nothing to reverse
                        break;
                    #endregion
                    #region default
                    default:
                        double result = 0;
                        if (e[i].StartsWith("@"))
                        {
                            int j = Int32.Parse(e[i].Substring(1));
                            // Unlike Calculate, a missing values array makes "@N" count as 0.
                            if (values != null && j > 0 && j <= values.Length)
                            {
                                string s = (string)values[j - 1];
                                if (!String.IsNullOrEmpty(s))
                                    result = Double.Parse(s, CultureInfo.InvariantCulture.NumberFormat);
                            }
                        }
                        else
                            result = Double.Parse(e[i], CultureInfo.InvariantCulture.NumberFormat);

                        // Apply the operator from right to left
                        // by doing the inverse of the operation on the running value in the _stack
                        ApplyReverseOp(result, oper);
                        // Cleared so an operand with no operator to its right leaves the running
                        // value as it is.
                        oper = "";
                        break;
                    #endregion
                }
                #endregion
            }
            return _stack[_sp];
        }

        /// <summary>
        /// The inverses treat the operand as the right-hand side: x - v is undone by adding v, and
        /// x / v by multiplying by v.
        /// </summary>
        private void ApplyReverseOp(double value, string op)
        {
            double res = _stack[_sp];

            switch (op)
            {
                case "*":
                    _stack[_sp] = (res / value);
                    break;
                case "+":
                    _stack[_sp] = (res - value);
                    break;
                case "-":
                    _stack[_sp] = (res + value);
                    break;
                case "/":
                    _stack[_sp] = (res * value);
                    break;
            }
        }
    }
    //==========================================================================
    public class Calculator
    {
        /// <summary>
        /// The value stack and the operator stack are both four deep, which limits operands and
        /// pending operators (parentheses included) to four each.
        /// </summary>
        double[] _stack;
        string[] _opstack;
        int _sp;
        int _opsp;
        //------------------------------------------------------------------
        // Public
        //------------------------------------------------------------------
        public Calculator()
        {
            _stack = new double[4];
            _opstack = new string[4];
        }

        //------------------------------------------------------------------
        // Calculate
        //
        // To calculate the specified expression, bindings must be specified in order 
        //------------------------------------------------------------------
        public double Calculate(object[] values, string value, string expr)
        {
            double a1 = 0;

            if (values == null)
            {
                if (String.IsNullOrEmpty(value))
                    return 0d;
                else
                    a1 = Double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
            }

            // Both stacks are reset here, so an instance can be reused.
            _sp = -1;
            _opsp = -1;
            //parse the expression
            List<string> e = Split(expr);

            for (int i = 0; i < e.Count; i++)
            {
                //if the expression is '(' or operator, just push it into operator stack
                #region switch(e[i])
                switch (e[i])
                {

                    #region case "+", "-", "*", "/", "("
                    // Operators therefore run strictly left to right: "2+3*4" gives 20, while
                    // "2+(3*4)" gives 14.
                    case "+":
                    case "-":
                    case "*":
                    case "/":
                    case "(":
                        //because the order is left to right, 
                        //we don't need to worry about the comparison of operator precedence:
                        //the operator waiting since the last '(' is applied first.
                        if (e[i] != "(")
                            Process(true);
                         _opstack[++_opsp] = e[i];
                        break;
                    #endregion
                    #region case ")"
                    case ")":
                        //if ')' is read, process until '(' is read
                        Process();
                        break;
                    #endregion
                    #region default
                    default:
                        // "$" is the single bound value, and "$N" is one-based into values, which
                        // must then be given.
                        if (e[i] == "$")
                        {
                            //a1 is the first value from the expression bindings
                            //We need to put this value on the stack if it is placed directly next to the '$'
                            _stack[++_sp] = a1;
                        }
                        else if (e[i].StartsWith("$"))
                        {
                            //get the binding corresponding to this index
                            //do not forget to use the 'i - 1' 
                            int j = Int32.Parse(e[i].Substring(1));
                            if (j > 0 && j <= values.Length)
                            {
                                string s = (string)values[j - 1];
                                double d = 0d;
                                if (!String.IsNullOrEmpty(s))
                                    d = Double.Parse(s, CultureInfo.InvariantCulture.NumberFormat);
                                //push binding value on to the _stack
                                _stack[++_sp] = d;
                            }
                        }
                        else
                            _stack[++_sp] = Double.Parse(e[i], CultureInfo.InvariantCulture.NumberFormat);

                        break;
                    #endregion
                }
                #endregion

            }
            // Applies whatever operators remain, stopping at an unmatched "(".
            Process();
            return _stack[_sp];
        }

        /// <summary>
        /// With keepparen, an operator read inside parentheses stops at the "(" and leaves it for
        /// the matching ")". That call passes false and discards it.
        /// </summary>
        private void Process(bool keepparen = false)
        {
            //pop a operator from _opstack until '(' is read (and kept when keepparen).
            while (_opsp >= 0)
            {
                string op = _opstack[_opsp--];

                #region switch(op)
                switch (op)
                {
                    #region case "*"
                    case "*":   //pop _stack, multiply and push the result back into _stack
                        double r = _stack[_sp--];
                        _stack[_sp] *= r;
                        break;
                    #endregion
                    #region case "+"
                    case "+":   //pop _stack, add and push the result back into _stack
                        double a = _stack[_sp--];
                        _stack[_sp] += a;
                        break;
                    #endregion
                    #region case "-"
                    case "-":   //pop _stack, subtract and push the result back into _stack
                        double s = _stack[_sp--];
                        _stack[_sp] -= s;
                        break;
                    #endregion
                    #region case "/"
                    case "/":   //pop _stack, divide and push the result back into _stack
                        double d = _stack[_sp--];
                        _stack[_sp] /= d;
                        break;
                    #endregion
                    #region case "("
                    case "(":
                        //if '(' is read, return
                        if (keepparen)
                            _opsp++;
                        return;
                    #endregion
                }
                #endregion
            }
        }

        /// <summary>
        /// Splits infix text into numbers, "$" references and single-character operators, with
        /// spaces and underscores only separating. A '-' with no number in progress starts a signed
        /// number: "5-3" and "5 - 3" give 5, -, 3, but "5 -3" gives 5 and -3 with no operator.
        /// "$1*($+2)" gives $1, *, (, $, +, 2, ).
        /// </summary>
        private List<string> Split(string expr)
        {
            List<string> l = new List<string>();
            string val = "";

            // Parse the incoming string into strings for operands and operation

            for (int i = 0; i < expr.Length; i++)
            {
                char c = expr[i];
                if ((char.IsDigit(c)) || c == '.' || (val == "" && c == '-'))
                {
                    val += c;
                }
                else
                {
                    if (val != "")
                    {
                        l.Add(val);
                        val = "";
                    }
                    if (c == '$')
                    {
                        val = "$";
                    }
                    else if (c == ' ' || c == '_')
                        continue;
                    else
                        l.Add(c.ToString());
                }
            }

            // Gather up remaining chars and add for last string

            if (val != "")
            {
                l.Add(val);
            }

            return l;
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////
    ////
    ////
    ////  Implementation of data area for page ruler system. The implementation of
    ////  cooeficient for ruler system.
    ////
    public class ViewCoeff
    {
        double m_c1;
        double m_c2;
        double m_c3;
        double m_c4;

        public ViewCoeff()
        {
        }
        //------------------------------------------------------------------
        // WC-->DVC
        //------------------------------------------------------------------
        public void SetCoeff(double a1, double a2, double a3, double a4)
        {
            // Device x = c1 * x - c2 and device y = c3 * y - c4. With c1 = 2 and c2 = 10, 5 maps
            // to 0. c1 and c3 must be non-zero for the inverse.
            m_c1 = a1;
            m_c2 = a2;
            m_c3 = a3;
            m_c4 = a4;
        }

        public void WcToDvc(double x, double y, out double xx, out double yy)
        {
            xx = m_c1 * x - m_c2;
            yy = m_c3 * y - m_c4;
        }

        public void WcToDvcDelta(double dx, out double dxx)
        {
            // A delta is a distance. With c1 = 2 and c2 = 10, a delta of 3 maps 0 and 3 to -10 and
            // -4, giving 6 whatever the sign of c1.
            double xx0 = ToDvcX(0);
            double xx = ToDvcX(dx);
            dxx = (xx > xx0) ? xx - xx0 : xx0 - xx;
        }

        //------------------------------------------------------------------
        // DVC-->WC
        //------------------------------------------------------------------
        public void DvcToWc(double xx, double yy, out double x, out double y)
        {
            x = ToWcX(xx);
            y = ToWcY(yy);
        }

        public void DvcToWcDelta(double idx, out double dx)
        {
            double ix0 = ToWcX(0);
            double ix = ToWcX(idx);
            dx = Math.Abs(ix0 - ix);
        }

        private double ToDvcX(double x)  //assume Logical
        {
            return m_c1 * x - m_c2;
        }

        private double ToDvcY(double y)
        {
            return m_c3 * y - m_c4;
        }
        private double ToWcX(double x)
        {
            // Inverse of ToDvcX: with c1 = 2 and c2 = 10, (0 + 10) / 2 gives back 5.
            return (x + m_c2) / m_c1;
        }
        private double ToWcY(double y)
        {
            return (y + m_c4) / m_c3;
        }
    }
}
