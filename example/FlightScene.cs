using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Plays KSP's part in the flight scene: creates each [KSPAddon(Flight)] class of the mod's assembly,
// calls Start, runs frames and calls OnDestroy, by name, as Unity does.
public class FlightScene
{
    readonly List<MonoBehaviour> _addons;

    public FlightScene(Assembly mod)
    {
        // Only Flight addons; CreateInstance throws unless a class has a public parameterless
        // constructor.
        _addons = mod.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(a => a.startup == KSPAddon.Startup.Flight))
            .Select(t => (MonoBehaviour)Activator.CreateInstance(t))
            .ToList();
        _addons.ForEach(a => a.SendMessage("Start"));
    }

    // Runs one frame of dt seconds with the keys, click and text the host set, and returns the window's screen.
    public string Frame(float dt)
    {
        // Set before Update, so Update and the coroutines resumed after it see this frame's time.
        Time.deltaTime = dt;
        Time.time += dt;
        foreach (var addon in _addons)
        {
            addon.SendMessage("Update");
            addon.RunCoroutines();
        }
        // Holds only this frame's drawing.
        GUI.screen.Clear();
        _addons.ForEach(a => a.SendMessage("OnGUI"));
        // Cleared after OnGUI, so keys, a click and typed text last exactly one frame.
        Input.down.Clear();
        Input.up.Clear();
        GUI.clicked = GUI.typed = null;
        return string.Join("\n", GUI.screen);
    }

    public void Destroy() => _addons.ForEach(a => a.SendMessage("OnDestroy"));
}
