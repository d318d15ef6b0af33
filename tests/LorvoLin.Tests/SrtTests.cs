using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

public class SrtTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(Srt));
}
