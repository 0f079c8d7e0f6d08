using UnityEngine;

namespace Allfather
{
// Caches the local player's CharacterAnimEvent, looked up again only when the
// local player changes or the cached component is gone.
public static class LocalAnim
{
    static Player _p;
    static CharacterAnimEvent _a;

    public static CharacterAnimEvent Get()
    {
        var p = Player.m_localPlayer;
        // Looks up again when the player changes, or when the cached component was destroyed while
        // the player remains.
        if (p != _p || (_a == null && p != null))
        {
            _p = p;
            _a = p != null ? p.GetComponentInChildren<CharacterAnimEvent>(true) : null;
        }
        return _a;
    }
}
}
