// Stand-ins for the game's networking (ZNetView and its synced ZDO values) and for the Railroads
// mod's locomotive component; the host writes the synced values with ZDO.Set.
using System.Collections.Generic;
using UnityEngine;

public sealed class ZDO
{
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

    public float GetFloat(string name, float defaultValue)
    {
        float value;
        return _floats.TryGetValue(name, out value) ? value : defaultValue;
    }

    public void Set(string name, float value) { _floats[name] = value; }
}

public sealed class ZNetView : MonoBehaviour
{
    private readonly ZDO _zdo = new ZDO();

    // A destroyed view no longer has a network object behind it.
    public bool IsValid() => GetZDO() != null;
    public ZDO GetZDO() => this == null ? null : _zdo;
}

namespace Blackforge
{
    public sealed class RailLocomotive : MonoBehaviour { }
}
