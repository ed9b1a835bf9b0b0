// Stand-in for UnityEngine.TextEditingUtilities and GUIUtility: the text-editing state of a field
// (text, cursor and selection indices) with its delete operations, and the system clipboard text.
// The delete methods are not inlined so Harmony can patch them.
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// A field's text is kept with a cursor index and a select index, and each delete cuts the span
/// between two indices and moves both indices to its start.
/// </summary>
public static class GUIUtility
{
    /// <summary>
    /// An in-memory string here, unlike Unity, where systemCopyBuffer reads and writes the
    /// operating system clipboard.
    /// </summary>
    public static string systemCopyBuffer { get; set; } = "";
}

public class TextEditingUtilities : Il2CppSystem.Object
{
    public TextEditingUtilities() { }
    public TextEditingUtilities(IntPtr pointer) : base(pointer) { }

    public string text { get; set; } = "";
    public int stringCursorIndex { get; set; }
    public int stringSelectIndex { get; set; }
    public int stringCursorIndexNoValidation => stringCursorIndex;
    public int stringSelectIndexNoValidation => stringSelectIndex;
    public bool hasSelection => stringCursorIndex != stringSelectIndex;

    private void Cut(int from, int to)
    {
        text = text.Remove(from, to - from);
        stringCursorIndex = stringSelectIndex = from;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DeleteSelection()
    {
        if (!hasSelection) return false;
        Cut(Math.Min(stringCursorIndex, stringSelectIndex), Math.Max(stringCursorIndex, stringSelectIndex));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Backspace()
    {
        if (DeleteSelection()) return true;
        if (stringCursorIndex <= 0) return false;
        Cut(stringCursorIndex - 1, stringCursorIndex);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Delete()
    {
        if (DeleteSelection()) return true;
        if (stringCursorIndex >= text.Length) return false;
        Cut(stringCursorIndex, stringCursorIndex + 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DeleteWordBack()
    {
        if (DeleteSelection()) return true;
        int i = stringCursorIndex;
        while (i > 0 && char.IsWhiteSpace(text[i - 1])) i--;
        while (i > 0 && !char.IsWhiteSpace(text[i - 1])) i--;
        if (i == stringCursorIndex) return false;
        Cut(i, stringCursorIndex);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DeleteWordForward()
    {
        if (DeleteSelection()) return true;
        int i = stringCursorIndex;
        while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        if (i == stringCursorIndex) return false;
        Cut(stringCursorIndex, i);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DeleteLineBack()
    {
        if (DeleteSelection()) return true;
        int i = stringCursorIndex;
        while (i > 0 && text[i - 1] != '\n') i--;
        if (i == stringCursorIndex) return false;
        Cut(i, stringCursorIndex);
        return true;
    }
}
