/*
 * ToolOperationScope keeps a static count of open scopes. Enter adds one, Dispose releases it only
 * once even if repeated, and IsActive stays true while any scope remains open.
 */
using MelsaRa.DiskImage.WinApp.UI.Tools;

namespace MelsaRa.Tests.WinAppTools;

public class ToolsBusyTests
{
    [Fact]
    public void OperationScope_StaysActiveUntilEveryScopeIsLeft_AndCountsADoubleDisposeOnce()
    {
        var outer = ToolOperationScope.Enter();
        var inner = ToolOperationScope.Enter();
        inner.Dispose();
        inner.Dispose();
        Assert.True(ToolOperationScope.IsActive);
        outer.Dispose();
        Assert.False(ToolOperationScope.IsActive);
    }
}
