/*
 * With no service listening, VTMCls should return 1 and set ErrMessage, and VTMGetComment should
 * return -4.
 */
using Xunit;

namespace MeldaVia.Tests
{
    public class FailureTests
    {
        [Fact]
        public void EveryCallFailsWhenTheServiceIsNotRunning()
        {
            var vt = new Vtlib();
            Assert.Equal(1, vt.VTMCls(0));
            Assert.False(string.IsNullOrEmpty(vt.ErrMessage));
            Assert.Equal(-4, vt.VTMGetComment("7"));
        }
    }
}
