using DORDEDOR.Media;

namespace DORDEDOR.Tests;

public class LookRendererTests
{
    // Each special character is escaped for the filter's options and again for the graph.
    [Fact]
    public void Filter_paths_are_escaped_for_the_filtergraph()
        => Assert.Equal(@"C\\:\\\\Temp\\\\it\\\'s.cube", LookRenderer.EscapeFilterPath(@"C:\Temp\it's.cube"));
}
