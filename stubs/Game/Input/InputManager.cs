// Stand-in for the game's SI.Input.InputManager: whether the UI holds keyboard focus, and the
// requests (each filed under a requester's key) that block input actions.
using SI.Core;
using UnityEngine.InputSystem;

namespace SI.Input;

public class InputRequestKey : Il2CppSystem.Object
{
    public Il2CppSystem.Object Requester { get; }
    public string Name { get; }

    public InputRequestKey(Il2CppSystem.Object requester, string name) { Requester = requester; Name = name ?? ""; }
}

public class InputBlockRequest : Il2CppSystem.Object
{
    public InputRequestKey Key { get; }
    public InputAction Action { get; }

    public InputBlockRequest(InputRequestKey key, InputAction action) { Key = key; Action = action; }
}

public class InputManager : ManualSingleton<InputManager>
{
    public bool m_keyboardFocus;
    public Il2CppSystem.Collections.Generic.List<InputBlockRequest> m_inputBlockRequests = new();

    /// Files a request under key that blocks the action (once per key and action).
    public void BlockInputAction(InputRequestKey key, InputAction action)
    {
        if (key == null || action == null) throw new ArgumentNullException(key == null ? nameof(key) : nameof(action));
        if (Find(key, action) < 0) m_inputBlockRequests.Add(new InputBlockRequest(key, action));
    }

    public void UnblockInputAction(InputRequestKey key, InputAction action)
    {
        int i = Find(key, action);
        if (i >= 0) m_inputBlockRequests.RemoveAt(i);
    }

    public void RemoveAllInputBlockRequestsFromRequester(Il2CppSystem.Object requester)
    {
        for (int i = m_inputBlockRequests.Count - 1; i >= 0; i--)
            if (m_inputBlockRequests[i].Key.Requester == requester) m_inputBlockRequests.RemoveAt(i);
    }

    /// Whether any request blocks the action.
    public bool IsBlocked(InputAction action)
    {
        for (int i = 0; i < m_inputBlockRequests.Count; i++)
            if (m_inputBlockRequests[i].Action == action) return true;
        return false;
    }

    private int Find(InputRequestKey key, InputAction action)
    {
        for (int i = 0; i < m_inputBlockRequests.Count; i++)
            if (m_inputBlockRequests[i].Key == key && m_inputBlockRequests[i].Action == action) return i;
        return -1;
    }
}
