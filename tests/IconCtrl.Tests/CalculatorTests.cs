/*
 * Pins down, by example, how the expression evaluators and the view coordinate mapping behave,
 * including the inputs on which they return 0 or throw. Calculator reads infix text strictly left
 * to right, with $ standing for the value and $n for a binding. RPNCalculator evaluates postfix
 * text over the value and can also run an expression backwards. ViewCoeff maps between world and
 * device coordinates and back.
 */
using System;
using IconCtrl;
using Xunit;

namespace IconCtrl.Tests
{
    public class CalculatorTests
    {
        [Theory]
        [InlineData("$*3+1", 7)]        // left to right, no precedence: (2*3)+1
        [InlineData("$-1+2", 3)]        // (2-1)+2
        [InlineData("$+1+2+3+4", 12)]   // five operands without parentheses
        [InlineData("($+1)*3", 9)]      // parentheses close first
        [InlineData("2*($+1)+3", 9)]    // a closed group is an operand of the operator before it
        [InlineData("-1*$", -2)]        // a leading minus belongs to the number
        [InlineData("$-1", 1)]          // a minus after an operand is an operator
        [InlineData("$ / 4", 0.5)]      // blanks are skipped
        public void InfixWithValue(string expr, double expected)
        {
            // Bindings are null here, so $ can only refer to the value string "2", and each row
            // above is traced from that 2.
            Assert.Equal(expected, new Calculator().Calculate(null, "2", expr));
        }

        [Fact]
        public void InfixWithBindings()
        {
            Assert.Equal(12, new Calculator().Calculate(new object[] { "3", "4" }, "", "$1*$2"));
            // An empty binding adds nothing: 3 plus the empty second binding gives 3, as if it
            // were 0.
            Assert.Equal(3, new Calculator().Calculate(new object[] { "3", "" }, "", "$1+$2"));
        }

        [Fact]
        public void InfixErrorPaths()
        {
            // An empty value string yields 0 rather than an exception.
            Assert.Equal(0, new Calculator().Calculate(null, "", "$*3"));
            // A binding index past the end of the array surfaces as IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => new Calculator().Calculate(new object[] { "3" }, "", "$2"));
        }
    }

    public class RPNCalculatorTests
    {
        [Theory]
        [InlineData("3 *", 6)]
        [InlineData("10 -", -8)]
        [InlineData("@ 4 +", 6)]       // '@' pushes the value once more
        public void WithValue(string expr, double expected)
        {
            // The value 2 starts out on the stack, so "10 -" computes 2 - 10 = -8 and "@ 4 +"
            // leaves 2 + 4 = 6 on top.
            Assert.Equal(expected, new RPNCalculator().Calculate(null, "2", expr));
        }

        [Fact]
        public void WithBindings()
        {
            Assert.Equal(7, new RPNCalculator().Calculate(new object[] { "3", "4" }, "", "@1 @2 +"));
            // The empty second binding counts as 0, so 0 - 4 = -4.
            Assert.Equal(-4, new RPNCalculator().Calculate(new object[] { "3", "" }, "", "@2 4 -"));
        }

        [Fact]
        public void Reverse()
        {
            Assert.Equal(4, new RPNCalculator().ReverseCalculate(null, "8", "2 *"));
            Assert.Equal(2, new RPNCalculator().ReverseCalculate(null, "7", "5 +"));
            // The steps are undone from last to first with inverse operators: 9 / 2 = 4.5, then
            // 4.5 - 1 = 3.5.
            Assert.Equal(3.5, new RPNCalculator().ReverseCalculate(null, "9", "1 + 2 *"));
            Assert.Equal(2, new RPNCalculator().ReverseCalculate(null, "6", "@ 4 +"));     // '@' is the value itself
        }

        [Fact]
        public void ErrorPaths()
        {
            Assert.Equal(0, new RPNCalculator().Calculate(null, "", "3 *"));
            // An empty expression yields 0 even when bindings are present.
            Assert.Equal(0, new RPNCalculator().Calculate(new object[] { "3" }, "", ""));
            Assert.Equal(0, new RPNCalculator().ReverseCalculate(null, "", "2 *"));
            Assert.Throws<IndexOutOfRangeException>(() => new RPNCalculator().Calculate(new object[] { "3" }, "", "@2"));
        }
    }

    public class ViewCoeffTests
    {
        [Fact]
        public void ToDeviceAndBack()
        {
            var coeff = new ViewCoeff();
            coeff.SetCoeff(2, 10, -2, -100);
            coeff.WcToDvc(5, 3, out double xx, out double yy);
            Assert.Equal((0.0, 94.0), (xx, yy));
            // Mapping the device point back must restore the original world point exactly.
            coeff.DvcToWc(xx, yy, out double x, out double y);
            Assert.Equal((5.0, 3.0), (x, y));
        }

        [Fact]
        public void DeltasAreLengths()
        {
            var coeff = new ViewCoeff();
            coeff.SetCoeff(-2, 10, 1, 0);
            coeff.WcToDvcDelta(4, out double dxx);
            // Although the first coefficient is -2, the device delta is 8, not -8, so deltas come
            // back as lengths.
            Assert.Equal(8, dxx);
            coeff.DvcToWcDelta(8, out double dx);
            Assert.Equal(4, dx);
        }
    }
}
