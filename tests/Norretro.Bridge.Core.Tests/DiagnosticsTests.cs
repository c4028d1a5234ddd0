/*
 * Pins two diagnostics rules: a captured assembly identity renders as one log line of name, module
 * version id, assembly version and capture error, and the splitter filter policy decides each item
 * from the filter, a side flag and the item id.
 */
using System;
using Norretro.Bridge.Core.Diagnostics;

namespace Norretro.Bridge.Core.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void D01_CaptureLogsTheLoadedIdentityAndRefusesNull()
    {
        var assembly = typeof(object).Assembly;
        var fields = LoadedModuleIdentity.Capture(assembly).ToLogFields();
        // Only the start and end of the line are pinned, so fields between the MVID and the
        // assembly version may change freely.
        Assert.StartsWith("name=System.Private.CoreLib mvid=" + assembly.ManifestModule.ModuleVersionId.ToString("D"), fields);
        Assert.EndsWith(" assemblyVersion=" + assembly.GetName().Version + " captureError=none", fields);
        Assert.Throws<ArgumentNullException>(() => LoadedModuleIdentity.Capture(null!));
    }

    [Fact]
    public void D02_SplitterPassesByOutputAndRejectsInvalidIds()
    {
        // With flag true only the filter item passes, with flag false every other item passes, and
        // filter 0 passes anything.
        Assert.True(ProductionSplitterFilterPolicy.AllowsItem(1101, true, 1101));
        Assert.False(ProductionSplitterFilterPolicy.AllowsItem(1101, false, 1101));
        Assert.True(ProductionSplitterFilterPolicy.AllowsItem(1101, false, 1102));
        Assert.False(ProductionSplitterFilterPolicy.AllowsItem(1101, true, 1102));
        Assert.True(ProductionSplitterFilterPolicy.AllowsItem(0, true, 5));
        // A negative filter id and a zero item id both throw, and ParamName tells which argument
        // was refused.
        Assert.Equal("filterItemId", Assert.Throws<ArgumentOutOfRangeException>(() => ProductionSplitterFilterPolicy.AllowsItem(-1, true, 5)).ParamName);
        Assert.Equal("itemId", Assert.Throws<ArgumentOutOfRangeException>(() => ProductionSplitterFilterPolicy.AllowsItem(0, true, 0)).ParamName);
    }
}
