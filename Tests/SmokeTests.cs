using Xunit;
using OBDEREN.Common.Utils;
namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Gen() => Assert.Equal(new[] { 1, 3, 5 }, NumericExtensions.GenArray(1, 2, 5));
    }
}
