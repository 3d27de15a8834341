using Xunit;

namespace PrileNia.Tests
{
    public class BuildTests
    {
        [Fact]
        public void LangsResourceIsEmbedded()
        {
            Assert.False(string.IsNullOrEmpty(PrileNia.Resources.Langs.erase));
        }
    }
}
