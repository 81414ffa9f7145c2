/*
 * Plain mutable record of one pin; other code reads and writes its fields directly.
 */
using UnityEngine;

namespace PartReadouts {
  public class Pin {
    public uint part;
    public int module; public string moduleName, field; public int windowId;
    public Rect rect, placed;
    public Color color = new Color(1f, 0.2f, 0.15f); public float scale = 1.5f;
    public bool editingColor; public int cells; public int mode, shownMode;
    /// <summary>
    /// A module index of -2 marks a resource pin.
    /// </summary>
    public bool IsResource { get { return module == -2; } }
  }
}
