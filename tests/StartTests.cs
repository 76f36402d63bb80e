/*
 * Checks plugin start-up through PluginTest.Start: settings from a written config are clamped, an
 * untested or unparsable game version is warned about, Harmony patches are applied under
 * sfk.dailycaravan and removed with the plugin, and a missing config is written with its defaults.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DailyCaravan.Tests;

public class StartTests : PluginTest
{
    int Setting(string name) => Traverse.Create(Plugin).Field(name).Property("Value").GetValue<int>();

    [Fact]
    public void Start_binds_clamped_settings_warns_and_applies_patches_until_destroyed()
    {
        // FirstDay 0, an interval of 30 and 9 choices are clamped to 1, 14 and 3.
        Start("[Schedule]\nFirstDay = 0\nVisitIntervalDays = 30\n\n[Offers]\nChoicesPerOffer = 9\n", "0.9.0");

        Assert.Equal(1, Setting("firstDay"));
        Assert.Equal(14, Setting("visitIntervalDays"));
        Assert.Equal(3, Plugin.ChoicesPerOffer);
        Assert.Contains(Log, line => line.StartsWith("[Warning: Daily Caravan] Super Fantasy Kingdom 0.9.0 is untested"));
        Assert.Equal("[Info: Daily Caravan] Daily Caravan 0.1.7 ready.", Log.Last());
        Assert.Contains("sfk.dailycaravan", Harmony.GetPatchInfo(AccessTools.Method(typeof(GuestCaravan), "Reroll")).Owners);

        // Destroying the plugin's object removes every patch and the instance, so beginning day 16
        // and minimising the merchant screen then bring no guest.
        Object.Destroy(Plugin.gameObject);

        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("sfk.dailycaravan"));
        Assert.Null(DailyCaravanPlugin.Instance);
        DaytimeManager.Instance.BeginDay(16);
        OverlayManager.Instance.Open(Screen);
        OverlayManager.Instance.Minimize();
        Assert.Null(WorldManager.Instance.GetGuest());
    }

    [Fact]
    public void Start_writes_a_missing_config_and_warns_on_an_unparsable_version()
    {
        // 0.8.07a cannot be parsed as a version and is warned about like an untested one.
        Start(version: "0.8.07a");

        string[] lines = File.ReadAllLines(Path.Combine(Config, "sfk.dailycaravan.cfg"));
        Assert.Equal(new[] { "FirstDay = 16", "AllowBeforeGiantGate = false", "VisitIntervalDays = 1",
            "EnableSupplementalVisits = true", "ChoicesPerOffer = 3" }, lines.Where(line => line.Contains(" = ")));
        Assert.Contains(Log, line => line.Contains("0.8.07a is untested"));
    }
}
