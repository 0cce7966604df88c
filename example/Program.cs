// Plays the host's part: the mod loader adds the plug-in, the Railroads mod spawns locomotives and
// syncs their speeds, and the game runs frames of 0.1 s, then destroys everything on quit.
using System;
using System.Globalization;
using System.Linq;
using Blackforge;
using TrainTunes;
using UnityEngine;

GameObject host = new GameObject("BepInEx_Manager");
host.AddComponent<TrainTunesPlugin>();

// Each argument lists one locomotive's speeds in m/s, each held for 10 seconds.
float[][] speeds = args.Select(a => a.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray()).ToArray();
GameObject[] locomotives = speeds.Select((_, i) => new GameObject("Locomotive " + (i + 1))).ToArray();
foreach (GameObject locomotive in locomotives)
{
    locomotive.AddComponent<ZNetView>();
    locomotive.AddComponent<RailLocomotive>();
}

int frames = speeds.Select(s => s.Length * 100).DefaultIfEmpty(0).Max();
for (int frame = 0; frame < frames; frame++)
{
    for (int i = 0; i < locomotives.Length; i++)
        if (frame / 100 < speeds[i].Length)
            locomotives[i].GetComponent<ZNetView>().GetZDO().Set("bf_speed", speeds[i][frame / 100]);
    Engine.Step(0.1f);
}

foreach (GameObject locomotive in locomotives) UnityEngine.Object.Destroy(locomotive);
UnityEngine.Object.Destroy(host);
