/*
 * Stand-in for the game (SuperFantasyKingdom, SuperFantasyKingdom.Spawner): the managers that the
 * plugin reads, the world's guest caravan with its native draw, trade and Faith reward, drag items,
 * and saving and loading a day. Managers are singletons reached through Instance; fields marked
 * host are set by the host or a test. Every method that the plugin patches is kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using UnityEngine;

namespace SuperFantasyKingdom
{
    /// <summary>
    /// Managers are singletons: each sets its Instance in Awake and clears it in OnDestroy only if
    /// it is still that instance. DaytimeManager.BeginDay stores the day, raises OnMorningStart,
    /// and brings the caravan as WorldManager's guest when its bookedDay matches. On its first open
    /// after arriving, GuestCaravan.OnCaravan draws three distinct ids from a copy of the pool for
    /// its kingdom, fills the merchant screen with one card each, opens it and adds faithReward to
    /// the Faith amount in DroppedShardSpawner. A trade through the screen's callback spawns a drag
    /// item for the chosen card, closes the screen and sends the caravan away. GenerateGameData
    /// saves the current day minus one, and Load restores the run, sends the caravan away and
    /// begins the next day again with IsLoading true.
    /// </summary>
    public enum Races { Human, Elf, Dwarf, Orc, Undead, Goblin, Beastfolk, Lizardfolk, Demon }
    public enum RaceEvent { OnTimePeriodComplete }
    public enum ResourceType { Gold, Faith, Karma }
    public enum Actors { EmadiVoyager }

    public abstract class Manager<T> : MonoBehaviour where T : Manager<T>
    {
        public static T Instance { get; private set; }
        void Awake() => Instance = (T)this;
        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public static class Helper
    {
        public static string GenerateHash(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").Substring(0, 16);
        }
    }

    public sealed class GameManager : Manager<GameManager>
    {
        public bool running = true, unloading, gameOver, forcedPause; // host
        public int seed; // host
        public bool IsGameRunning() => running;
        public bool IsUnloading() => unloading;
        public bool IsGameOver() => gameOver;
        public bool IsForcedPause() => forcedPause;
        public int GetSeed() => seed;
    }

    public sealed class DaytimeManager : Manager<DaytimeManager>
    {
        int day;
        internal bool loading;
        public static event Action<int> OnMorningStart;
        public int CurrentDay() => day;
        public bool IsLoading() => loading;

        /// <summary>Host: a morning; a caravan booked for this day comes.</summary>
        public void BeginDay(int today)
        {
            day = today;
            OnMorningStart?.Invoke(day);
            GuestCaravan caravan = WorldManager.Instance.GetCaravan();
            if (caravan && caravan.CheckDay()) caravan.TriggerManually();
        }
    }

    public sealed class RaceManager : Manager<RaceManager>
    {
        public Races race; // host: the player's home race
        public Races GetRace() => race;
    }

    public sealed class MainManager : Manager<MainManager>
    {
        public bool challenge; // host
        public bool IsChallenge() => challenge;
    }

    public sealed class RaceDataManager : Manager<RaceDataManager>
    {
        public readonly HashSet<RaceEvent> flags = new HashSet<RaceEvent>(); // host
        public bool HasRaceEventFlag(RaceEvent flag) => flags.Contains(flag);
    }

    public sealed class SettingsManager : Manager<SettingsManager>
    {
        public int profile; // host
        public int GetProfile() => profile;
    }

    public sealed class GameCamera : Manager<GameCamera>
    {
        public bool cutscene; // host
        public bool IsCutscene() => cutscene;
    }

    public sealed class Actor
    {
        public Sprite avatar;
    }

    public sealed class DialogueManager : Manager<DialogueManager>
    {
        public bool inDialogue; // host
        public readonly Dictionary<Actors, Actor> actors = new Dictionary<Actors, Actor>(); // host
        public bool IsInDialogue() => inDialogue;
        public Actor GetActor(Actors actor) => actors.TryGetValue(actor, out Actor found) ? found : null;
    }

    public sealed class UIManager : Manager<UIManager>
    {
        public bool worldInteractable = true; // host
        public readonly Dictionary<ResourceType, UIResourceAmount> counters = new Dictionary<ResourceType, UIResourceAmount>(); // host
        public bool IsWorldInteractable() => worldInteractable;
        public UIResourceAmount GetResourceAmount(ResourceType type) => counters.TryGetValue(type, out UIResourceAmount found) ? found : null;
    }

    public sealed class GamepadManager : Manager<GamepadManager>
    {
        public bool gamepadInUse; // host
        GameObject toSelect;
        public bool IsGamepadInUse() => gamepadInUse;
        public GameObject GetGameObjectToSelect() => toSelect;

        /// <summary>Moves the event system's selection to the object.</summary>
        public void SetGameObjectToSelect(GameObject target, bool immediately)
        {
            toSelect = target;
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(target);
        }
    }

    public sealed class ItemData
    {
        public string id;
    }

    public sealed class AddressablesManager : Manager<AddressablesManager>
    {
        public readonly Dictionary<string, ItemData> items = new Dictionary<string, ItemData>(); // host
        public ItemData GetItem(string id) => id != null && items.TryGetValue(id, out ItemData item) ? item : null;
    }

    public sealed class DragItem
    {
        readonly string id;
        internal DragItem(string id) { this.id = id; }
        public string GetItemIdentifier() => id;
    }

    public sealed class ItemManager : Manager<ItemManager>
    {
        readonly List<DragItem> dragItems = new List<DragItem>();
        public List<DragItem> GetDragItems() => dragItems;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDragItem(string id, Vector2 position, bool fromCaravan) => dragItems.Add(new DragItem(id));
    }

    public sealed class ResourceAmount
    {
        public ResourceType resource;
        public int amount;
    }

    public class Guest : MonoBehaviour { }

    public sealed class WorldManager : Manager<WorldManager>
    {
        public bool caravansUnlocked = true; // host
        public GuestCaravan caravan; // host
        Guest guest;
        public bool HasUnlockedCaravans() => caravansUnlocked;
        public GuestCaravan GetCaravan() => caravan;
        public Guest GetGuest() => guest;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGuest(Guest value) => guest = value;

        /// <summary>An invitation: the caravan comes for that race.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerCaravan(Races race) => caravan.TriggerManually(race);
    }

    public sealed class GuestCaravan : Guest
    {
        Races m_Kingdom;
        bool m_FirstOpen = true;
        readonly List<string> m_Chosen = new List<string>();
        public readonly Dictionary<Races, List<string>> pools = new Dictionary<Races, List<string>>(); // host: ids, repeats are weight
        public int bookedDay = -1; // host
        public int faithReward = 5; // host

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckDay() => bookedDay >= 0 && DaytimeManager.Instance.CurrentDay() == bookedDay;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerManually(Races race)
        {
            m_Kingdom = race;
            Arrive();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerManually() => Arrive();

        void Arrive()
        {
            m_FirstOpen = true;
            gameObject.SetActive(true);
            WorldManager.Instance.SetGuest(this);
        }

        /// <summary>The player clicks the caravan: its merchant screen opens with a card per chosen id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCaravan()
        {
            if (m_FirstOpen)
            {
                Reroll();
                m_FirstOpen = false;
            }
            OverlayManager overlays = OverlayManager.Instance;
            UIOverlayMerchant screen = overlays.GetMerchant();
            screen.Init(Trade, m_Kingdom.ToString());
            foreach (string id in m_Chosen) screen.AddItem(id);
            overlays.Open(screen);
            DroppedShardSpawner.Instance.Spawn(transform.localPosition, faithReward, ResourceType.Faith, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reroll()
        {
            m_Chosen.Clear();
            List<string> items = GetItems();
            while (m_Chosen.Count < 3)
            {
                string id = items[UnityEngine.Random.Range(0, items.Count)];
                if (!m_Chosen.Contains(id)) m_Chosen.Add(id);
            }
        }

        List<string> GetItems() => pools.TryGetValue(m_Kingdom, out List<string> pool) ? new List<string>(pool) : new List<string>();

        void Trade(int index, ResourceAmount[] cost)
        {
            ItemManager.Instance.SpawnDragItem(m_Chosen[index], transform.localPosition, true);
            Leave();
        }

        /// <summary>Closes the screen and sends the caravan away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel() => Leave();

        internal void Leave()
        {
            OverlayManager.Instance.Close();
            WorldManager.Instance.SetGuest(null);
            gameObject.SetActive(false);
        }
    }

    [Serializable]
    public sealed class GameData
    {
        public string runID;
        public int day;
        public int seed;
        public string[] dragItems;
        public int caravanDay = -1;
        public int[] resources;
    }

    public sealed class GameDataManager : Manager<GameDataManager>
    {
        GameData m_GameData;
        public string runID = "run"; // host
        public string GetRunID() => runID;

        /// <summary>The run as saved: day is the number of days completed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameData GenerateGameData() => new GameData
        {
            runID = runID,
            day = DaytimeManager.Instance.CurrentDay() - 1,
            seed = GameManager.Instance.seed,
            dragItems = ItemManager.Instance.GetDragItems().Select(item => item.GetItemIdentifier()).ToArray(),
            caravanDay = WorldManager.Instance.GetCaravan().bookedDay,
            resources = DroppedShardSpawner.Instance.amounts.ToArray()
        };

        /// <summary>Applies m_GameData while loading, then begins the day after the saved one again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            GameData data = m_GameData;
            runID = data.runID;
            GameManager.Instance.seed = data.seed;
            List<DragItem> items = ItemManager.Instance.GetDragItems();
            items.Clear();
            items.AddRange(data.dragItems.Select(id => new DragItem(id)));
            data.resources.CopyTo(DroppedShardSpawner.Instance.amounts, 0);
            GuestCaravan caravan = WorldManager.Instance.GetCaravan();
            caravan.bookedDay = data.caravanDay;
            caravan.Leave();
            DaytimeManager daytime = DaytimeManager.Instance;
            daytime.loading = true;
            try { daytime.BeginDay(data.day + 1); }
            finally { daytime.loading = false; }
        }

        /// <summary>Host: writes the run to a file, and loads one.</summary>
        public void SaveTo(string path) => File.WriteAllText(path, JsonUtility.ToJson(GenerateGameData()));
        public void LoadFrom(string path)
        {
            m_GameData = JsonUtility.FromJson<GameData>(File.ReadAllText(path));
            Load();
        }
    }
}

namespace SuperFantasyKingdom.Spawner
{
    public sealed class DroppedShardSpawner : Manager<DroppedShardSpawner>
    {
        /// <summary>Collected amount of each resource, by ResourceType.</summary>
        public readonly int[] amounts = new int[Enum.GetValues(typeof(ResourceType)).Length];
        public void Spawn(Vector3 position, int amount, ResourceType resource, bool onScreen) => amounts[(int)resource] += amount;
    }
}
