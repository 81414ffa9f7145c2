/*
 * Holds one pinned readout's state as public fields, with no logic beyond telling resource pins
 * apart.
 */
namespace PartReadouts
{
    public class Pin
    {
        public uint part;
        public int module;
        public string moduleName;
        public string field;
        public int windowId;
        public UnityEngine.Rect rect;
        public UnityEngine.Rect placed;
        public UnityEngine.Color color = new UnityEngine.Color(1f, 0.2f, 0.15f);
        public float scale = 1.5f;
        public bool editingColor;
        public bool wasEditing;
        public bool bumpSet;
        public float homeY;
        public float bumpY;
        public int cells;
        public int mode;
        public int shownMode;

        public bool IsResource
        {
            // A module of -2 marks a resource pin; every other value, including other negatives,
            // counts as a part module.
            get { return module == -2; }
        }
    }
}
