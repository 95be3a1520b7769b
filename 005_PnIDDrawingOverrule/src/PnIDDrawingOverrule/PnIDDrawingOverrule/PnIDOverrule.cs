/*
 * Keeps a process-wide static dictionary that maps ObjectIds to PaintColorInfo, shared by every
 * caller. AddColor inserts a new entry, or copies color and transparency into the entry already
 * stored. RemoveColor and ClearColorList drop entries, and FindColor reads them. GetColorList
 * returns the live dictionary itself, so edits made through it change the registry directly.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.PnIDOverrule
{
    public class PnIdDrawingOverrule
    {
        // 静态
        public static bool IsOE = false;
        /// <summary>
        /// Entries stay until they are removed or cleared.
        /// </summary>
        private static Dictionary<ObjectId, PaintColorInfo> m_colorList = new Dictionary<ObjectId, PaintColorInfo>();

        // 共有

        public static void AddColor(ObjectId id, PaintColorInfo colorInfo)
        {
            // A null info, the null id or an invalid id is ignored, and nothing is registered.
            if ((null == colorInfo) || (id == ObjectId.Null) || !id.IsValid)
            {
                return;
            }

            // If A is registered and then B for the same id, object A stays stored with B's color
            // and transparency, and B itself is never kept.
            PaintColorInfo info = PnIdDrawingOverrule.FindColor(id);
            if (null == info)
            {
                m_colorList.Add(id, colorInfo);
            }
            else
            {
                info.PaintColor = colorInfo.PaintColor;
                info.Transparency = colorInfo.Transparency;
            }
        }

        public static void RemoveColor(ObjectId id)
        {
            if (id == ObjectId.Null)
            {
                return;

            }

            // Removing an id that is not present does nothing.
            if ((null != m_colorList) && m_colorList.Count > 0 && m_colorList.ContainsKey(id))
            {
                m_colorList.Remove(id);
            }
        }

        // Clear the color list 
        public static void ClearColorList()
        {

            if ((null != m_colorList) && m_colorList.Count > 0)
            {
                m_colorList.Clear();
            }

        }

        // Return the color list
        public static Dictionary<ObjectId, PaintColorInfo> GetColorList()
        {
            return m_colorList;
        }

        // Find the color
        public static PaintColorInfo FindColor(ObjectId id)
        {
            // Returns null both for an empty list and for an unknown id.
            if ((null != m_colorList) && (m_colorList.Count > 0))
            {
                if (m_colorList.ContainsKey(id))
                    return m_colorList[id];
                else
                    return null;
            }
            else
                return null;
        }


    }

    public class PainterUtils
    {
        public PainterUtils()
        {

        }
    }
}
