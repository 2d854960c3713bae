using Xunit;
namespace LightLDAP.Tests
{
    public class Smoke
    {
        [Fact]
        public void Escapes()
        {
            Assert.Equal("a\\2ab", EscapeHelper.EscapeCharacters("a*b"));
        }
    }
}
