/*
 * An IMGUI window with at most one open at a time. Toggle closes whichever panel Active holds
 * before opening this one. Close clears Active and keyboard focus, then raises Closed. Tick closes
 * the panel on Escape, and Draw frames the window and passes the inner area to the caller's
 * content callback.
 */
using UnityEngine;

namespace ChatCommands;

/// <summary>An IMGUI window that the menu key toggles; only one panel is open at a time.</summary>
public class PlusPanel
{
    /// <summary>The open panel; bindings stay quiet while it is set.</summary>
    public static PlusPanel Active;
    public System.Action Closed;
    public bool Visible { get; private set; }
    private readonly string title;

    public PlusPanel(string title) => this.title = title;

    public void Toggle()
    {
        if (Visible) { Close(); return; }
        // Closing the other panel first keeps Active on a single visible panel and still runs that
        // panel's Closed handler.
        Active?.Close();
        Visible = true; Active = this;
    }

    public void Close()
    {
        if (!Visible) return;
        Visible = false;
        if (Active == this) Active = null;
        // Without this, PlusInput.Typing would still see a nonzero keyboardControl and report
        // typing after the window has closed.
        GUIUtility.keyboardControl = 0;
        Closed?.Invoke();
    }

    public void Tick()
    {
        if (Visible && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    public void Draw(string menuKey, System.Action<Rect> content)
    {
        if (!Visible) return;
        var window = new Rect(40, 40, 620, 540);
        GUI.Box(window, title);
        Label(new Rect(window.x + 440, window.y + 10, 165, 25), $"{menuKey} closes", true);
        // The content area is inset 15 on each side, 50 below the top and 15 above the bottom,
        // giving 590 by 475.
        content(new Rect(window.x + 15, window.y + 50, window.width - 30, window.height - 65));
    }

    public void Label(Rect rect, string text, bool muted = false)
    {
        var color = GUI.contentColor;
        // The previous color is restored below, so a muted label doesn't grey out the controls
        // drawn after it.
        if (muted) GUI.contentColor = Color.gray;
        GUI.Label(rect, text);
        GUI.contentColor = color;
    }

    public string Edit(Rect rect, string name, string text, int maxLength)
    {
        GUI.SetNextControlName(name);
        return GUI.TextField(rect, text, maxLength);
    }

    public bool Button(Rect rect, string text) => GUI.Button(rect, text);

    public void Row(Rect rect) => GUI.Box(rect, "");
}
