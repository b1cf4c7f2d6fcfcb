using System.IO.IsolatedStorage;
using Xunit;

namespace TalteVan.Tests
{
    [Collection("game")]
    public class OptionsTests
    {
        [Fact]
        public void SavedOptionsComeBackOnTheNextStart()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists("ropt"))
                store.DeleteFile("ropt");
            TalteVan first = new TalteVan();
            first.p_loadOptions();
            Assert.Equal(1, first.p_options[0]);
            first.p_options[0] = 0;
            first.cyrerio_setIntOption(12, 0x2A05);
            first.cyrerio_saveOptions();

            TalteVan next = new TalteVan();
            next.p_loadOptions();
            Assert.Equal(0, next.p_options[0]);
            Assert.Equal(1, next.p_options[1]);
            Assert.Equal(0x2A05, next.cyrerio_getIntOption(12));
        }
    }
}
