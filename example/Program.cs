// Example host: does the mod loader's and the game's part. It sets the config folder (first
// argument, else a folder beside the program) and the game's version, loads the game's scene for
// a run with caravans unlocked and the giant gate open, loads DailyCaravanPlugin on a GameObject as
// the loader does, and plays days 15 to 18: each caravan that comes is opened and its first card
// taken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DailyCaravan;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
Application.version = "0.8.071";
GameScene.Load();
GameManager.Instance.seed = 2048;
RaceManager.Instance.race = Races.Human;
GameDataManager.Instance.runID = "example-run";
string[] items = { "sword", "shield", "bow", "amulet", "lantern" };
foreach (string id in items)
    AddressablesManager.Instance.items[id] = new ItemData { id = id };
foreach (Races race in Enum.GetValues<Races>())
    WorldManager.Instance.caravan.pools[race] = items.Append("sword").Append("no-such-item").ToList();

new GameObject("BepInEx_Manager").AddComponent<DailyCaravanPlugin>();

for (int day = 15; day <= 18; day++)
{
    DaytimeManager.Instance.BeginDay(day);
    Frame.Step(2);
    GuestCaravan caravan = WorldManager.Instance.GetCaravan();
    if (WorldManager.Instance.GetGuest() != caravan)
    {
        Console.WriteLine($"Day {day}: no caravan");
        continue;
    }
    caravan.OnCaravan();
    Frame.Step();
    UIOverlayMerchant screen = OverlayManager.Instance.GetMerchant();
    UICardItem[] cards = screen.GetComponentsInChildren<UICardItem>();
    string kingdom = screen.transform.Find("HeaderContainer/Header").GetComponent<TextMeshProUGUI>().text;
    Console.WriteLine($"Day {day}: caravan from {kingdom} offers {string.Join(", ", cards.Select(card => card.name.Substring("Card ".Length)))}");
    cards[0].Select();
}
