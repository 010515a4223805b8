using System;
using PelbeTro.Plugin;

namespace PelbeTro.Design
{
    /// <summary>
    /// Helps choose among the edit tools that can edit the selection.
    /// </summary>
    public static class EditToolHelper
    {
        /// <summary>
        /// Orders tools by the rank (ZIndex) of their type's EditPluginAttribute, the lowest
        /// first, as the program picks the first one; tools without one come last.
        /// </summary>
        public static int Compare(Tool x, Tool y)
        {
            return GetZIndex(x).CompareTo(GetZIndex(y));
        }

        private static int GetZIndex(Tool tool)
        {
            int zIndex = int.MaxValue;
            if (tool != null)
            {
                foreach (EditPluginAttribute attribute in tool.GetType().GetCustomAttributes(typeof(EditPluginAttribute), true))
                    zIndex = System.Math.Min(zIndex, attribute.ZIndex);
            }
            return zIndex;
        }
    }
}
