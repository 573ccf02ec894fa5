// Stand-in for the game's HUD and menus (Hud, GuiBar, InventoryGui, MessageHud, StoreGui, Chat,
// Console, TextInput, Minimap, Menu, FejdStartup), its world services (EnvMan, Heightmap,
// ZoneSystem, SpawnSystem, MaterialMan, TimedDestruction) and the interactable pieces the mod names,
// written from what the mod calls. The input gates answer false unless a test opens them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public Image m_crosshair;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public GuiBar m_staminaBar2Fast;
    public GuiBar m_staminaBar2Slow;
    public RectTransform m_healthPanel;
    public RectTransform m_gpRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public TextMeshProUGUI m_healthText;
    public float m_clignotement;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public void StaminaBarEmptyFlash() { m_clignotement = Time.time; }
}

public class GuiBar : MonoBehaviour
{
    public Image m_bar;
    public Color m_originalColor = Color.white;
    private Color couleur = Color.white;
    private bool premier = true;

    public void SetColor(Color color)
    {
        if (premier) { m_originalColor = m_bar != null ? m_bar.color : couleur; premier = false; }
        couleur = color;
        if (m_bar != null) m_bar.color = color;
    }
    public void ResetColor() { SetColor(m_originalColor); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public Recipe m_selectedRecipe;
    private bool visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.visible; }
    public void Show() { visible = true; }
    public void Hide() { visible = false; }

    /// <summary>Crafts the selected recipe at the player's station: the resources go, the result comes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe r = m_selectedRecipe;
        // Unlike the game, the station's level and the item's quality are not checked, no skill is
        // raised, and the result goes into the inventory even when it has no room.
        if (r == null || r.m_item == null || (r.m_craftingStation != null && player.GetCurrentCraftingStation()?.m_name != r.m_craftingStation.m_name)) return;
        Inventory inv = player.GetInventory();
        if (r.m_resources.Any(q => inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) < q.m_amount)) return;
        foreach (Piece.Requirement q in r.m_resources) inv.RemoveItem(q.m_resItem.m_itemData.m_shared.m_name, q.m_amount);
        inv.AddItem(r.m_item.gameObject, r.m_amount);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Nothing is drawn, unlike the game's HUD: every message, whatever its type, amount or
        // icon, is localized, kept in m_messages and logged.
        string t = Localization.instance.Localize(text);
        m_messages.Add(t);
        Debug.Log("[Message] " + t);
    }
}

public class StoreGui : MonoBehaviour
{
    public static bool Ouvert;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return Ouvert; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() { instance = this; }
    public bool HasFocus() { return m_focus; }
}

public class Console : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public class TextInput : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

public class Minimap : MonoBehaviour
{
    public static bool Saisie;
    public static bool InTextInput() { return Saisie; }
}

public class Menu : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() { return Visible; }
}

/// <summary>The character-select screen: the preview player of a profile.</summary>
public class FejdStartup : MonoBehaviour
{
    public GameObject m_playerPrefab;
    private GameObject m_playerInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Object.Destroy(m_playerInstance);
        bool avant = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_playerInstance = Object.Instantiate(m_playerPrefab, transform); }
        finally { ZNetView.m_forceDisableInit = avant; }
        if (profile != null) m_playerInstance.GetComponent<Player>().m_customData = profile.m_customData;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool Nuit, Froid, Gel;
    public static Heightmap.Biome Biome = Heightmap.Biome.Meadows;
    private void Awake() { instance = this; }
    public static bool IsNight() { return Nuit; }
    public static bool IsCold() { return Froid; }
    public static bool IsFreezing() { return Gel; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() { instance = this; }
    /// <summary>The ground's height under a place (the world's flat ground).</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        // This always answers true with the one height Physics.Sol, wherever p is, while the game
        // casts a ray down to find the ground and can answer false.
        height = Physics.Sol;
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>Counts the live instances of a prefab within a radius.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string nom = Utils.GetPrefabName(prefab);
        // eventCreaturesOnly and procreationOnly are ignored here, while the game filters the
        // count by them.
        return Character.GetAllCharacters().Count(c => Utils.GetPrefabName(c.gameObject) == nom && Vector3.Distance(c.transform.position, center) <= maxRange);
    }
}

/// <summary>Per-object material values (glows) set over the objects' own materials.</summary>
public class MaterialMan
{
    private static MaterialMan moi;
    private readonly Dictionary<(GameObject, int), (object valeur, bool mis)> valeurs = new Dictionary<(GameObject, int), (object, bool)>();
    /// <summary>The values on live objects: a destroyed object's go with it.</summary>
    public Dictionary<(GameObject, int), (object valeur, bool mis)> Valeurs
    {
        get { foreach (var k in valeurs.Keys.Where(k => !k.Item1).ToList()) valeurs.Remove(k); return valeurs; }
    }
    public static MaterialMan instance { get { return moi ?? (moi = new MaterialMan()); } }

    /// <summary>
    /// The value is only recorded, while the game sets it on the object's renderers, so nothing
    /// here is drawn differently.
    /// </summary>
    public void SetValue(GameObject go, int nameId, Color value, bool setOnce = false) { valeurs[(go, nameId)] = (value, setOnce); }
    public void ResetValue(GameObject go, int nameId) { valeurs.Remove((go, nameId)); }
}

/// <summary>An area that hurts and pushes what stands in it.</summary>
public class Aoe : MonoBehaviour { }

public class TimedDestruction : MonoBehaviour
{
    /// <summary>
    /// Nothing here destroys the object when m_timeout runs out, unlike the game.
    /// </summary>
    public float m_timeout = 1f;
}

public class Door : MonoBehaviour, Interactable
{
    public bool m_ouverte;
    public bool Interact(Humanoid user, bool hold, bool alt) { m_ouverte = !m_ouverte; return true; }
}

public class Bed : MonoBehaviour, Interactable
{
    /// <summary>
    /// Here, as for the tombstone, the pickable item, the fish, the sap collector, the beehive, the
    /// fermenter and the cooking station, Interact only answers true and changes nothing, while the
    /// game's pieces act on it.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class TombStone : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_itemPrefab != null) user.GetInventory().AddItem(m_itemPrefab, 1);
        return true;
    }
}

public class PickableItem : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class Fish : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class SapCollector : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class Beehive : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class Fermenter : MonoBehaviour, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }
    public Status m_statut;
    private Status GetStatus() { return m_statut; }
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}

public class CookingStation : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_pret;
    private bool HaveDoneItem() { return m_pret; }
    public bool Interact(Humanoid user, bool hold, bool alt) { return true; }
}
