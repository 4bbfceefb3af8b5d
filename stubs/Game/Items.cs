// Stand-in for the game's items and containers (ItemDrop, Inventory, Container) and the pieces a
// container may belong to (Piece, Incinerator, Ship): the game can't be had here. An inventory
// keeps item stacks and calls m_onChanged on each change; a container opens on Interact.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Takes up to the amount from the stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    private void Changed() => m_onChanged?.Invoke();
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;

    /// <summary>The cart the container is carried on, if any.</summary>
    public GameObject m_wagon;

    /// <summary>The lid shown open while the container is in use, and shut otherwise.</summary>
    public GameObject m_open;
    public GameObject m_closed;

    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Opens the container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        SetInUse(true);
        return true;
    }

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        UpdateUseVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateUseVisual()
    {
        if (m_open != null)
        {
            m_open.SetActive(m_inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!m_inUse);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
}

public class Piece : MonoBehaviour
{
}

public class Incinerator : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}
