// Stand-in for the game's animation sync, input, HUD messages, localization, effects, ragdolls,
// line effects and Utils: the game can't be had here. What the devices give (pressed keys) and what
// the screen would show (HUD messages, animator values) is plain state the host may set or read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    /// <summary>The triggers set on the animator, in order.</summary>
    public readonly List<string> m_triggers = new List<string>();

    public void SetBool(string name, bool value) => m_bools[name] = value;

    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;

    public void SetTrigger(string name) => m_triggers.Add(name);
}

public class ZInput
{
    /// <summary>Keys and buttons held down, as the devices report them.</summary>
    public static readonly HashSet<KeyCode> s_heldKeys = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_heldButtons = new HashSet<string>();

    /// <summary>Buttons pressed in this frame.</summary>
    public static readonly HashSet<string> s_pressedButtons = new HashSet<string>();

    public static bool s_gamepadActive;

    public static bool GetKey(KeyCode key) => s_heldKeys.Contains(key);

    public static bool GetButton(string name) => s_heldButtons.Contains(name);

    public static bool GetButtonDown(string name) => s_pressedButtons.Contains(name);

    public static bool IsGamepadActive() => s_gamepadActive;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance { get; private set; }

    /// <summary>Every message shown, in order.</summary>
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType type, string text)>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add((type, Localization.instance.Localize(text)));
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>Words by token, without the $; the host fills what it needs.</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Each $token is replaced by its word; an unknown one shows as [token].</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates every enabled effect prefab at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        return m_effectPrefabs
            .Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot))
            .ToArray();
    }
}

/// <summary>Marks a death-effect prefab as a ragdoll; no physics moves it here.</summary>
public class Ragdoll : MonoBehaviour
{
}

/// <summary>A line drawn from its object to a peer object; it keeps the peer and the slack it is given.</summary>
public class LineConnect : MonoBehaviour
{
    public bool m_dynamicSlack = true;
    public float m_minThickness = 0.05f;
    public float m_maxThickness = 0.2f;

    public ZNetView m_peer;
    public float m_slack;

    public void SetPeer(ZNetView other) => m_peer = other;

    public void SetSlack(float slack) => m_slack = slack;
}

public static class Utils
{
    /// <summary>Finds a descendant by name, depth first; null when there is none.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName)
            {
                return child;
            }
            Transform found = FindChild(child, aName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public static string GetPrefabName(string name) => name.Replace("(Clone)", "").Trim();
}
