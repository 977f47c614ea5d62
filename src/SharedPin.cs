/*
 * The shared pin record that every part sends, stores and draws. Write and Read are both the wire
 * format and the pins-file format; the original format lacks RegrowTicks, the field added last.
 */
using UnityEngine;

namespace Huginn
{
    internal sealed class SharedPin
    {
        public string Id;
        public string Category;
        public string Name;
        public Vector3 Pos;
        public bool Checked;
        /// <summary>
        /// Game-clock ticks at which a picked pickable grows back; 0 when it is not waiting.
        /// </summary>
        public long RegrowTicks;

        public bool IsBoat { get { return Category == "boat" || Category.StartsWith("boat:"); } }
        public bool IsPortal { get { return Category == "portal" || Category.StartsWith("portal:"); } }

        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Category);
            pkg.Write(Name);
            pkg.Write(Pos);
            pkg.Write(Checked);
            pkg.Write(RegrowTicks);
        }

        /// <summary>
        /// With current false the record is read in the original format, without RegrowTicks.
        /// </summary>
        public static SharedPin Read(ZPackage pkg, bool current)
        {
            var pin = new SharedPin
            {
                Id = pkg.ReadString(),
                Category = pkg.ReadString(),
                Name = pkg.ReadString(),
                Pos = pkg.ReadVector3(),
                Checked = pkg.ReadBool()
            };
            if (current) pin.RegrowTicks = pkg.ReadLong();
            return pin;
        }

        /// <summary>
        /// The key of the size-by-size map cell that holds pos, on the XZ plane. Example: size 8
        /// gives "1,-1" for (12, 0, -3).
        /// </summary>
        public static string Cell(Vector3 pos, float size)
        {
            return Mathf.FloorToInt(pos.x / size) + "," + Mathf.FloorToInt(pos.z / size);
        }
    }
}
