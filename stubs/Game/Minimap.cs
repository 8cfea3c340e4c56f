// Stand-in for Valheim's map: its pins, its mode (small or large) and a left click on it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    private readonly List<PinData> m_pins = new List<PinData>();

    public enum MapMode { Small, Large }

    public enum PinType { Icon3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetMapMode(MapMode mode)
    {
        if (mode != m_mode)
            Console.WriteLine($"Map: {mode}");
        m_mode = mode;
    }

    // The stand-in map is drawn one metre to the pixel, world (x, z) at screen (x, y).
    private Vector3 ScreenToWorldPoint(Vector3 mousePos) => new Vector3(mousePos.x, 0f, mousePos.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        Console.WriteLine($"Map: clicked at {ScreenToWorldPoint(Input.mousePosition)}");
    }
}
