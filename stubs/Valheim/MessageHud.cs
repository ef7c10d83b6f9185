// Stand-in for Valheim's MessageHud: the messages shown on the local player's screen, newest last (a message
// in the centre replaces the one there; those at the top left queue up).
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }

    /// <summary>The message in the middle of the screen.</summary>
    public string m_centerMessage = "";
    /// <summary>The messages at the top left, oldest first.</summary>
    public readonly List<string> m_topLeftMessages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        string shown = amount > 1 ? text + " x" + amount : text;
        if (type == MessageType.Center) m_centerMessage = shown;
        else m_topLeftMessages.Add(shown);
    }
}
