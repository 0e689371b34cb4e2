// Stand-in for NGUI (a UI library for Unity) and for the NGUI inventory scripts as this game changed
// them: a small working replacement with the members that the game calls, written from its callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public Color color = Color.white;
}

public class UILabel : UIWidget
{
    public string text = string.Empty;
}

public class UIAtlas : MonoBehaviour
{
}

public class UISprite : UIWidget
{
    public UIAtlas atlas;
    public string spriteName;

    /// <summary>
    /// Empty in this stub. NGUI's MakePixelPerfect resizes the sprite to its pixel size.
    /// </summary>
    public void MakePixelPerfect()
    {
    }
}

public class UISlider : MonoBehaviour
{
    public float sliderValue = 1f;
}

public class UIButton : MonoBehaviour
{
}

// A click on its object sends functionName to target.
public class UIButtonMessage : MonoBehaviour
{
    public GameObject target;
    public string functionName;

    /// <summary>
    /// Only a click is handled, and a null target sends nothing. NGUI's UIButtonMessage also
    /// supports other triggers and sends to its own object when target is null.
    /// </summary>
    void OnClick()
    {
        if (target != null)
        {
            target.SendMessage(functionName, gameObject);
        }
    }
}

public class UICheckbox : MonoBehaviour
{
    public bool isChecked;

    void OnClick()
    {
        isChecked = !isChecked;
    }
}

public class UIPanel : MonoBehaviour
{
    public float alpha = 1f;
}

// Plays between from and to; at the end of a run it sends callWhenFinished to eventReceiver,
// which may start the next run.
public class TweenAlpha : MonoBehaviour
{
    public float from = 0f;
    public float to = 1f;
    public float duration = 0.25f;
    public float tweenFactor;
    public GameObject eventReceiver;
    public string callWhenFinished;
    float direction = 1f;

    public void Play(bool forward)
    {
        direction = forward ? 1f : -1f;
        enabled = true;
    }

    void Update()
    {
        tweenFactor = Mathf.Clamp01(tweenFactor + direction * Time.deltaTime / duration);
        // Only a UIPanel's alpha is set here. NGUI's TweenAlpha also fades a UIWidget on the same
        // object.
        UIPanel panel = GetComponent<UIPanel>();
        if (panel != null)
        {
            panel.alpha = Mathf.Lerp(from, to, tweenFactor);
        }
        if (tweenFactor == (direction > 0 ? 1f : 0f))
        {
            enabled = false;
            if (eventReceiver != null && !string.IsNullOrEmpty(callWhenFinished))
            {
                eventReceiver.SendMessage(callWhenFinished, this);
            }
        }
    }
}

public static class NGUITools
{
    public static void SetActive(GameObject go, bool state)
    {
        go.SetActive(state);
    }

    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        // Unlike NGUITools.AddChild, this keeps the prefab's layer and local rotation instead of
        // taking the parent's layer and resetting the rotation.
        GameObject go = UnityEngine.Object.Instantiate(prefab) as GameObject;
        go.transform.parent = parent.transform;
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;
        return go;
    }
}

// Shows a text with the equip and delete buttons, or without them; ShowText(null) hides it.
public class UITooltip : MonoBehaviour
{
    static UITooltip instance;

    public UILabel text;
    public GameObject equipButton;
    public GameObject deleteButton;

    public static UIItemSlot LastCaller { get; private set; }

    void Awake()
    {
        instance = this;
    }

    public static void ShowText(string tooltipText)
    {
        ShowText(tooltipText, false, null, false);
    }

    public static void ShowText(string tooltipText, bool showEquip, UIItemSlot caller, bool showDelete)
    {
        LastCaller = tooltipText == null ? null : caller;
        if (instance == null)
        {
            return;
        }
        instance.text.text = tooltipText ?? string.Empty;
        NGUITools.SetActive(instance.text.gameObject, tooltipText != null);
        NGUITools.SetActive(instance.equipButton, tooltipText != null && showEquip);
        NGUITools.SetActive(instance.deleteButton, tooltipText != null && showDelete);
    }
}

[Serializable]
public class InvStat
{
    public enum Identifier
    {
        Armor,
        Block,
        CriticalChance,
        CriticalDamage,
        Damage,
        DoubleCoinChance,
        Stamina,
        StunChance,
    }

    public Identifier id;
    public float amount;
}

[Serializable]
public class InvBaseItem
{
    public enum Slot
    {
        None,
        Weapon,
        Shield,
        Helm,
        Chest,
        Boots,
        Bracers,
        _LastDoNotUse,
    }

    public string name;
    public Slot slot;
    public int icon_id;
    public List<InvStat> stats = new List<InvStat>();
}

[Serializable]
public class InvGameItem
{
    public enum Quality
    {
        Common,
        Uncommon,
        Rare,
        Legendary,
    }

    // What one item level adds to armor, damage and stamina; the game sets them from its config.
    public static int armor;
    public static int weapon;
    public static int stamina;

    static readonly float[] qualityFactor = { 1f, 1.25f, 1.5f, 2f };

    int mBaseItemID;
    InvBaseItem mBaseItem;
    public Quality quality;
    public int itemLevel = 1;

    public InvGameItem(int id, InvBaseItem bi, Quality q)
    {
        mBaseItemID = id;
        mBaseItem = bi;
        quality = q;
    }

    public InvBaseItem baseItem { get { return mBaseItem; } }
    public int icon_id { get { return mBaseItem.icon_id; } }
    public string name { get { return quality + " " + mBaseItem.name; } }

    // Each base stat, grown by its step for each level above the first, times the quality's factor.
    public List<InvStat> CalculateStats()
    {
        List<InvStat> stats = new List<InvStat>();
        foreach (InvStat bs in mBaseItem.stats)
        {
            int step = 0;
            if (bs.id == InvStat.Identifier.Armor) step = armor;
            if (bs.id == InvStat.Identifier.Damage) step = weapon;
            if (bs.id == InvStat.Identifier.Stamina) step = stamina;
            float amount = (bs.amount + step * (itemLevel - 1)) * qualityFactor[(int)quality];
            stats.Add(new InvStat { id = bs.id, amount = (float)Math.Round(amount, 2) });
        }
        return stats;
    }

    public string GetDescription()
    {
        string text = name + "\n" + mBaseItem.slot + ", level " + itemLevel;
        foreach (InvStat stat in CalculateStats())
        {
            text += "\n+" + stat.amount + " " + stat.id;
        }
        return text;
    }
}

// The backpack: numbered slots, maxItemCount of them in use.
public class UIItemStorage
{
    public int maxItemCount = 22;
    internal InvGameItem[] items = new InvGameItem[22];

    bool Valid(int slot)
    {
        return slot >= 0 && slot < items.Length && slot < maxItemCount;
    }

    public InvGameItem GetItem(int slot)
    {
        return Valid(slot) ? items[slot] : null;
    }

    public InvGameItem Replace(int slot, InvGameItem item)
    {
        if (!Valid(slot))
        {
            return item;
        }
        InvGameItem old = items[slot];
        items[slot] = item;
        return old;
    }

    public void Delete(int slot)
    {
        Replace(slot, null);
    }

    public int FindFreeSlot()
    {
        for (int i = 0; Valid(i); i++)
        {
            if (items[i] == null) return i;
        }
        return -1;
    }

    public int FreeSlotNumber()
    {
        int free = 0;
        for (int i = 0; Valid(i); i++)
        {
            if (items[i] == null) free++;
        }
        return free;
    }
}

// The hero's equipment, one item for each slot, and the backpack.
public class InvEquipment : MonoBehaviour
{
    public int equip_size = (int)InvBaseItem.Slot._LastDoNotUse - 1;
    public int backpack_size = 22;
    public UIItemStorage backpack = new UIItemStorage();
    InvGameItem[] mItems = new InvGameItem[(int)InvBaseItem.Slot._LastDoNotUse - 1];

    public InvGameItem[] equippedItems { get { return mItems; } set { mItems = value; } }
    public InvGameItem[] backpackItems { get { return backpack.items; } set { backpack.items = value; } }

    public InvGameItem GetItem(InvBaseItem.Slot slot)
    {
        int i = (int)slot - 1;
        return i >= 0 && i < mItems.Length ? mItems[i] : null;
    }

    // Moves a backpack item into its slot, and what the slot held into the item's place.
    public void Equip(InvGameItem item)
    {
        int i = (int)item.baseItem.slot - 1;
        InvGameItem old = mItems[i];
        mItems[i] = item;
        int from = Array.IndexOf(backpack.items, item);
        if (from >= 0)
        {
            backpack.items[from] = old;
        }
    }

    public void Unequip(InvBaseItem.Slot slot)
    {
        InvGameItem item = GetItem(slot);
        int free = backpack.FindFreeSlot();
        if (item == null || free < 0)
        {
            return;
        }
        backpack.Replace(free, item);
        mItems[(int)slot - 1] = null;
    }

    public void Delete(InvBaseItem.Slot slot)
    {
        if (GetItem(slot) != null)
        {
            mItems[(int)slot - 1] = null;
        }
    }
}

public class InvDatabase : MonoBehaviour
{
    static readonly List<InvDatabase> databases = new List<InvDatabase>();

    public static InvDatabase[] list { get { return databases.ToArray(); } }

    public List<InvBaseItem> items = new List<InvBaseItem>();

    void OnEnable()
    {
        databases.Add(this);
    }

    void OnDisable()
    {
        databases.Remove(this);
    }
}

// A slot of the equipment screen: selecting it shows its item in the tooltip; its label names the item.
public abstract class UIItemSlot : MonoBehaviour
{
    public InvEquipment equipment;
    public UILabel label;

    protected abstract InvGameItem observedItem { get; }

    void OnClick()
    {
        InvGameItem item = observedItem;
        if (item == null)
        {
            UITooltip.ShowText(null);
        }
        else
        {
            UITooltip.ShowText(item.GetDescription(), true, this, true);
        }
    }

    void Update()
    {
        InvGameItem item = observedItem;
        label.text = item == null ? string.Empty : item.name;
    }
}

public class UIEquipmentSlot : UIItemSlot
{
    public InvBaseItem.Slot slot;

    protected override InvGameItem observedItem { get { return equipment.GetItem(slot); } }
}

public class UIStorageSlot : UIItemSlot
{
    public int slot;

    protected override InvGameItem observedItem { get { return equipment.backpack.GetItem(slot); } }
}
