/*
 * Checks SettingsManager's hardware dropdown: its two options name this machine's CPU and GPU, the
 * GPU entry is selected by default, and a choice read back through GetHardwarePreference is
 * restored in a fresh SettingsManager after Restart.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class SettingsTests : GameTest
    {
        [Fact]
        public void HardwarePreference_DefaultsToGpu_AndAChoiceSurvivesARestart()
        {
            Start<SettingsManager>();
            var dropdown = Find("SettingsManager/hardwareDropdown").GetComponent<TMP_Dropdown>();
            Assert.Equal("CPU: " + SystemInfo.processorType, dropdown.options[0].text);
            Assert.Equal("GPU: " + SystemInfo.graphicsDeviceName, dropdown.options[1].text);
            Assert.Equal(1, dropdown.value);

            Run("select SettingsManager/hardwareDropdown 0");
            Assert.Equal(0, SettingsManager.GetHardwarePreference());

            Restart();
            Start<SettingsManager>();
            Assert.Equal(0, Find("SettingsManager/hardwareDropdown").GetComponent<TMP_Dropdown>().value);
        }
    }
}
