// Example host: does the mod loader's and the game's part. It sets the config folder (first
// argument, else a folder beside the program) and the game's version, takes the ids that name items
// and every kingdom's pool (second and third arguments, comma-separated; repeats in the pool are
// weight), loads the game's scene for a new run with caravans unlocked and the giant gate open,
// loads DailyCaravanPlugin on a GameObject as the loader does, and plays days 15 to 18: each caravan
// that comes is opened and its first card taken, or left with Cancel when it offers none.
using System;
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
GameDataManager.Instance.runID = Guid.NewGuid().ToString();
string[] items = (args.Length > 1 ? args[1] : "sword,shield,bow,amulet,lantern").Split(',');
string[] pool = (args.Length > 2 ? args[2] : "sword,sword,shield,bow,amulet,lantern,no-such-item").Split(',');
foreach (string id in items)
    AddressablesManager.Instance.items[id] = new ItemData { id = id };
foreach (Races race in Enum.GetValues<Races>())
    WorldManager.Instance.caravan.pools[race] = pool.ToList();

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
    if (cards.Length > 0) cards[0].Select();
    else caravan.Cancel();
}
