using OSRIUtils;
using Xunit;

namespace OSRIUtils.Tests
{
    public class DownloadSourceFileTests
    {
        [Fact]
        public void Placeholder()
        {
        }
    }
}
