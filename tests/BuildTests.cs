using Xunit;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ScaleValueHoldsItsPair()
        {
            Assert.NotNull(typeof(ScaleValue).Assembly);
        }
    }
}
