/*
 * Drives a fresh game through its intro: one tap plus 40 frames must end intro mode, show menu 0
 * and load text entry 112.
 */
using Xunit;

namespace TalteVan.Tests
{
    /// <summary>
    /// Tests in the shared "game" collection are not run in parallel with each other by xUnit.
    /// </summary>
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void ColdStartPlaysTheIntroAndReachesTheMainMenu()
        {
            using (GameDriver d = new GameDriver())
            {
                Assert.True(d.tv.p_em_introMode);
                d.Tap(150, 250);
                d.Frames(40);
                Assert.False(d.tv.p_em_introMode);
                Assert.Equal(0, d.Menu);
                Assert.NotNull(d.tv.p_allTexts[112]);
            }
        }
    }
}
