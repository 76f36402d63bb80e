using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DailyCaravan.Tests;

/// <summary>
/// Loads the game's scene and the plugin the way the example host does, in a config folder of its
/// own, with items a to d (and no item "ghost") in every kingdom's pool.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string Config = Directory.CreateTempSubdirectory("caravan").FullName;
    protected readonly List<string> Log = new();
    protected DailyCaravanPlugin Plugin;

    protected static GuestCaravan Caravan => WorldManager.Instance.GetCaravan();
    protected static UIOverlayMerchant Screen => OverlayManager.Instance.GetMerchant();
    protected static int Faith => SuperFantasyKingdom.Spawner.DroppedShardSpawner.Instance.amounts[(int)ResourceType.Faith];
    protected static List<string> DragItems => ItemManager.Instance.GetDragItems().Select(item => item.GetItemIdentifier()).ToList();
    protected Visit Record => JsonUtility.FromJson<Visit>(File.ReadAllText(Traverse.Create(Plugin).Field<string>("recordPath").Value));

    protected PluginTest() => BepInEx.Logging.Logger.Logged += Log.Add;

    protected void Start(string settings = null, string version = "0.8.071", params string[] pool)
    {
        Paths.ConfigPath = Config;
        Application.version = version;
        if (settings != null) File.WriteAllText(Path.Combine(Config, "sfk.dailycaravan.cfg"), settings);
        GameScene.Load();
        GameManager.Instance.seed = 7;
        GameDataManager.Instance.runID = "run";
        foreach (char id in "abcd") AddressablesManager.Instance.items[id.ToString()] = new ItemData { id = id.ToString() };
        foreach (Races race in Enum.GetValues<Races>())
            Caravan.pools[race] = pool.Length > 0 ? pool.ToList() : new List<string> { "a", "b", "c", "d" };
        Plugin = new GameObject("BepInEx_Manager").AddComponent<DailyCaravanPlugin>();
    }

    /// <summary>Begins a day, lets two frames pass and tells whether the caravan is the guest.</summary>
    protected static bool Day(int day)
    {
        DaytimeManager.Instance.BeginDay(day);
        Frame.Step(2);
        return WorldManager.Instance.GetGuest() == Caravan;
    }

    /// <summary>Clicks the caravan and returns the cards of its screen, before they flip.</summary>
    protected static UICardItem[] Open()
    {
        Caravan.OnCaravan();
        return Screen.GetComponentsInChildren<UICardItem>();
    }

    /// <summary>Starts, lets the caravan of day 16 come, opens it and lets its cards flip.</summary>
    protected UICardItem[] OpenScreen()
    {
        Start();
        Day(16);
        UICardItem[] cards = Open();
        Frame.Step();
        return cards;
    }

    protected static string Id(UICardItem card) => card.name.Substring("Card ".Length);

    public void Dispose()
    {
        BepInEx.Logging.Logger.Logged -= Log.Add;
        Frame.Clear();
        Directory.Delete(Config, true);
    }
}
