/*
 * Stand-in for the game's UI (SuperFantasyKingdom.UI): the overlay manager with its minimise and
 * restore, the merchant screen (HeaderContainer/Header and Panel/ScrollArea/Viewport/Selection
 * under a Canvas) and its item cards, which flip a frame after they are added. GameScene is the
 * host's scene: the managers, canvas, merchant screen and caravan of a run with caravans unlocked
 * and the giant gate open.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Spawner;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperFantasyKingdom.UI
{
    public class UIOverlayBase : MonoBehaviour { }

    public sealed class UIResourceAmount : MonoBehaviour { }

    public sealed class UIEffectKeywordDictionary : MonoBehaviour { }

    public sealed class OverlayManager : Manager<OverlayManager>
    {
        UIOverlayBase m_CurrentlyOpen, m_Backup;
        public UIOverlayMerchant merchant; // host
        /// <summary>Raised after the open overlay is minimised into m_Backup.</summary>
        public static event Action OnOverlayMinimize;

        public bool IsOpen() => m_CurrentlyOpen;
        public bool HasMinimizedOverlay() => m_Backup;
        public UIOverlayMerchant GetMerchant() => merchant;

        public void Open(UIOverlayBase overlay)
        {
            Close();
            m_CurrentlyOpen = overlay;
            overlay.gameObject.SetActive(true);
        }

        public void Close()
        {
            if (m_CurrentlyOpen) m_CurrentlyOpen.gameObject.SetActive(false);
            m_CurrentlyOpen = null;
        }

        /// <summary>Host: the player minimises the open overlay, and reopens it.</summary>
        public void Minimize()
        {
            if (!m_CurrentlyOpen) return;
            m_Backup = m_CurrentlyOpen;
            m_CurrentlyOpen = null;
            m_Backup.gameObject.SetActive(false);
            OnOverlayMinimize?.Invoke();
        }

        public void Restore()
        {
            UIOverlayBase backup = m_Backup;
            m_Backup = null;
            if (backup) Open(backup);
        }
    }

    public sealed class UIOverlayMerchant : UIOverlayBase
    {
        Action<int, ResourceAmount[]> m_Callback;
        readonly List<UICardItem> cards = new List<UICardItem>();
        TextMeshProUGUI header;
        Transform selection;

        void Awake()
        {
            header = UIParts.Child(UIParts.Child(transform, "HeaderContainer", new Vector2(0, 300), new Vector2(600, 60)),
                "Header", Vector2.zero, new Vector2(400, 40), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            selection = transform;
            foreach (string part in new[] { "Panel", "ScrollArea", "Viewport", "Selection" })
                selection = UIParts.Child(selection, part, Vector2.zero, new Vector2(800, 400));
            selection.gameObject.AddComponent<GridLayoutGroup>();
        }

        /// <summary>Sets up the screen for a trader: its trade callback and title; old cards go.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Action<int, ResourceAmount[]> callback, string title)
        {
            m_Callback = callback;
            header.text = title;
            foreach (UICardItem card in cards) Destroy(card.gameObject);
            cards.Clear();
        }

        /// <summary>Adds the card of an item to the grid and returns it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject AddItem(string id)
        {
            UICardItem card = UICardItem.Create(selection, id, cards.Count);
            cards.Add(card);
            return card.gameObject;
        }

        internal void Choose(UICardItem card) => m_Callback?.Invoke(cards.IndexOf(card), new ResourceAmount[0]);
    }

    public class UICard : MonoBehaviour
    {
        bool m_CanBeClicked;
        UIEffectKeywordDictionary m_KeywordDictionary;
        protected Button button;
        protected bool CanBeClicked => m_CanBeClicked;

        public Button GetCardButton() => button;

        /// <summary>Shows the keyword panel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayKeywords() => m_KeywordDictionary.gameObject.SetActive(true);
        public void HideKeywords() => m_KeywordDictionary.gameObject.SetActive(false);

        protected void Build(Transform panel)
        {
            button = GetComponent<Button>();
            button.interactable = false;
            m_KeywordDictionary = panel.gameObject.AddComponent<UIEffectKeywordDictionary>();
            panel.gameObject.SetActive(false);
        }

        /// <summary>The card flips in the frame after it is added, and can then be clicked.</summary>
        void Update()
        {
            if (m_CanBeClicked) return;
            m_CanBeClicked = true;
            button.interactable = true;
        }
    }

    public sealed class UICardItem : UICard, IPointerEnterHandler, IPointerExitHandler, ISelectHandler
    {
        string m_ItemIdentifier;
        Image icon, card, kingdom;
        Sprite spriteCardDefault;
        public bool highlighted { get; private set; }

        /// <summary>Gives the item through the screen's callback.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select()
        {
            if (CanBeClicked) GetComponentInParent<UIOverlayMerchant>().Choose(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter() => highlighted = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSelect() => highlighted = true;

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) => OnEnter();
        void IPointerExitHandler.OnPointerExit(PointerEventData eventData) => highlighted = false;
        void ISelectHandler.OnSelect(BaseEventData eventData) => OnSelect();

        /// <summary>
        /// A 150 by 164 card, 160 apart in the grid: its frame, icon, kingdom frame, and a keyword
        /// panel of two lines that starts 20 above the card's centre.
        /// </summary>
        internal static UICardItem Create(Transform grid, string id, int index)
        {
            RectTransform root = UIParts.Child(grid, "Card " + id, new Vector2((index - 1) * 160, 0), new Vector2(150, 164),
                typeof(Button), typeof(UICardItem));
            UICardItem item = root.GetComponent<UICardItem>();
            item.m_ItemIdentifier = id;
            item.spriteCardDefault = Sprite.Create("card3", new Rect(0, 0, 75, 82));
            item.card = UIParts.Child(root, "Frame", Vector2.zero, new Vector2(150, 164), typeof(Image)).GetComponent<Image>();
            item.card.sprite = item.spriteCardDefault;
            item.icon = UIParts.Child(root, "Icon", new Vector2(0, 20), new Vector2(64, 64), typeof(Image)).GetComponent<Image>();
            item.icon.sprite = Sprite.Create(id, new Rect(0, 0, 32, 32));
            item.kingdom = UIParts.Child(UIParts.Child(root, "KingdomFrame", new Vector2(0, -60), new Vector2(40, 40)),
                "Kingdom", Vector2.zero, new Vector2(32, 32), typeof(Image)).GetComponent<Image>();
            RectTransform panel = UIParts.Child(root, "Keywords", new Vector2(0, 20), new Vector2(140, 40));
            panel.pivot = new Vector2(0.5f, 0);
            for (int line = 0; line < 2; line++)
                UIParts.Child(panel, "Line", new Vector2(0, 10 + 20 * line), new Vector2(140, 20), typeof(TextMeshProUGUI));
            item.Build(panel);
            return item;
        }
    }

    static class UIParts
    {
        internal static RectTransform Child(Transform parent, string name, Vector2 position, Vector2 size, params Type[] types)
        {
            var all = new List<Type> { typeof(RectTransform) };
            all.AddRange(types);
            var rect = (RectTransform)new GameObject(name, all.ToArray()).transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }
    }

    /// <summary>
    /// Host: loads the game's scene for a run with caravans unlocked and the giant gate open. The
    /// items and the kingdoms' pools are left for the host to fill.
    /// </summary>
    public static class GameScene
    {
        public static void Load()
        {
            Frame.Clear();
            new GameObject("Managers", typeof(GameManager), typeof(DaytimeManager), typeof(RaceManager), typeof(MainManager),
                typeof(RaceDataManager), typeof(SettingsManager), typeof(GameCamera), typeof(DialogueManager), typeof(UIManager),
                typeof(GamepadManager), typeof(OverlayManager), typeof(WorldManager), typeof(GameDataManager),
                typeof(ItemManager), typeof(AddressablesManager), typeof(DroppedShardSpawner), typeof(EventSystem));
            RaceDataManager.Instance.flags.Add(RaceEvent.OnTimePeriodComplete);
            DialogueManager.Instance.actors[Actors.EmadiVoyager] =
                new Actor { avatar = Sprite.Create("EmadiVoyager", new Rect(0, 0, 64, 128)) };
            var canvas = (RectTransform)new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            canvas.sizeDelta = new Vector2(1920, 1080);
            UIManager.Instance.counters[ResourceType.Karma] = UIParts.Child(canvas, "Karma", new Vector2(0, 500),
                new Vector2(200, 40), typeof(UIResourceAmount)).GetComponent<UIResourceAmount>();
            RectTransform merchant = UIParts.Child(canvas, "Merchant", Vector2.zero, new Vector2(1000, 800), typeof(UIOverlayMerchant));
            merchant.gameObject.SetActive(false);
            OverlayManager.Instance.merchant = merchant.GetComponent<UIOverlayMerchant>();
            var caravan = new GameObject("Caravan", typeof(GuestCaravan));
            caravan.SetActive(false);
            WorldManager.Instance.caravan = caravan.GetComponent<GuestCaravan>();
        }
    }
}
