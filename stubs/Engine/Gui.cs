// Stands in for the engine's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIUtility): it records what each frame draws.
namespace UnityEngine;

/// <summary>One thing GUI drew: its kind (Label, Box, Texture), its text, its rectangle on screen (after GUI.matrix) and whether GUI was enabled.</summary>
public sealed record GuiItem(string Kind, string Text, Rect Screen, bool Enabled);

public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

public sealed class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
}

public sealed class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
        normal = new() { textColor = other.normal.textColor };
    }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public GUIStyleState normal { get; set; } = new();
}

public sealed class GUISkin
{
    public GUIStyle label { get; } = new();
    public GUIStyle button { get; } = new();
    public GUIStyle textField { get; } = new();
}

public static class GUI
{
    static List<GuiItem> drawing = [];
    internal static IReadOnlyList<GuiItem> LastFrame { get; private set; } = [];

    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static bool enabled { get; set; } = true;
    public static GUISkin skin { get; } = new();

    public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);
    public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, position);
    public static void DrawTexture(Rect position, Texture image) => Record("Texture", "", position);

    static void Record(string kind, string text, Rect r)
    {
        var a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0));
        var b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
        drawing.Add(new(kind, text ?? "", Rect.MinMaxRect(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Max(a.x, b.x), MathF.Max(a.y, b.y)), enabled));
    }

    // A click at a GUI point (top-left origin) for the next frame: the mouse goes there, button 0 down.
    internal static void Click(Vector2 at) => Input.Mouse(new(at.x, Screen.height - at.y, 0), 0);

    internal static void BeginFrame()
    {
        drawing = [];
        matrix = Matrix4x4.identity; enabled = true; color = backgroundColor = Color.white;
    }
    internal static void EndFrame() => LastFrame = drawing;
}

public static class GUIUtility
{
    public static string systemCopyBuffer { get; set; } = "";
}
