using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace Huntsman.Tests;

public class JobTests
{
    public JobTests() => Setup.Start();

    [Fact]
    public void Load_BuildsTheHuntsmanPageInOrder()
    {
        var page = Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Huntsman");
        Assert.Equal(new[] { "Spawn in front of me", "Spawn somewhere hidden", "Remove all huntsmen", "Speed", "Health",
            "Damage per shot", "Run away after kill (s)", "Max huntsmen", "Kill even when invincible", "Volume", "Reload sounds" },
            page.Elements.Select(e => e.ElementName));
    }
}
