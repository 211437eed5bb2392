/*
 * Drives a test host through a landed night flight on Kerbin, opens the launcher panel and checks
 * that the rendered screen holds the signal label, debug controls and every status line.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void ToolbarPanelListsSignalDebugButtonsAndEveryStatus()
    {
        Host host = TestHost.Start();
        host.Run("vessel Kerbin landed night", "flight", "frames 2", "click launcher", "frames 1");
        string[] expected =
        {
            "Window: ENTITY TRACKER", "Label: NO ACTIVE SIGNAL", "Button: Force encounter", "Button: Spawn ground entity",
            "Button: Spawn ground entity 200 m ahead", "Toggle: [x] Debug: entity radar / locator", "Label: GROUND: NONE",
            "Label: MOHO/EVE: NONE", "Label: EVE OCEAN: NONE", "Label: LAYTHE BLOOP: NONE", "Label: LAYTHE LAND: NONE",
            "Label: RAKE: NONE", "Label: JOOL EYE: NONE", "Label: GRABBER: NONE", "Label: DRES ANOMALY: NONE",
            "Label: Return to Space Center to evade.",
        };
        // Each record is only checked for presence, so their order on screen is not asserted.
        Assert.All(expected, record => Assert.Contains(record, host.Screen));
        // In this Kerbin landed state, the Moho/Eve status label is expected but its spawn button
        // must not appear.
        Assert.DoesNotContain("Button: Spawn Moho/Eve entity", host.Screen);
    }
}
