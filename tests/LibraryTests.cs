using System;
using System.IO;
using GTA.Native;
using iFruitJailbreak;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void AppRowGoesWhereTheDatabaseSectionSays()
        {
            Environment.SetEnvironmentVariable("IFRUIT_GLOBALS_BASE", new Uri(Path.Combine(Repo.Root, "stubs", "globals")).AbsoluteUri);

            Assert.True(appHome.Supported);
            PhoneApp app = appHome.RegisterApp("Maps", PhoneIcon.Camera, 4, 1);

            // AppSlotArray=1000, AppSlotSize=12: slot 19's icon (field 10) and position (field 4).
            Assert.Equal(19, app.Slot);
            Assert.Equal(PhoneIcon.Camera, GlobalVariable.Get(1000 + 1 + 19 * 12 + 10).Read<int>());
            Assert.Equal(4, GlobalVariable.Get(1000 + 1 + 19 * 12 + 4).Read<int>());
        }
    }
}
