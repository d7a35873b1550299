using System;
using Lorralor.Assemble.Model.CalcEngine;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class CalcEngineTests
    {
        [Fact]
        public void FormulaFollowsPrecedenceAndReadsVariablesAtEvaluation()
        {
            var engine = new CalcEngine();
            engine.Variables.Add("i1", 4d);
            Expression x = engine.Parse("(i1 + 2) * 3 - 2^3/4 + MAX(i1, 5)");
            Assert.Equal(21d, (double)x.Evaluate());
            engine.Variables["i1"] = 10d;
            Assert.Equal(44d, (double)x.Evaluate());
        }

        [Fact]
        public void UnaryMinusAndPowerBindAsInMathematics()
        {
            var engine = new CalcEngine();
            Assert.Equal(-4d, (double)engine.Parse("-2^2").Evaluate());
            Assert.Equal(512d, (double)engine.Parse("2^3^2").Evaluate());
            Assert.Equal(double.PositiveInfinity, (double)engine.Parse("1/0").Evaluate());
        }

        [Theory]
        [InlineData("i1 +* 2")]
        [InlineData("(i1 + 2")]
        [InlineData("i2 + 1")]
        [InlineData("ABS(1, 2)")]
        public void BadFormulaIsRejected(string formula)
        {
            var engine = new CalcEngine();
            engine.Variables.Add("i1", 1d);
            Assert.ThrowsAny<Exception>(() => engine.Parse(formula));
        }
    }
}
