/*
 * Attribute that loads a named icon from resources; an unknown name gives null.
 */
using System;
using System.Drawing;

namespace QuaroVex.UI.Utilities
{
    internal class IconAttribute : Attribute
    {
        public IconAttribute(string icon)
        {
            Icon = (Icon) Properties.Resources.ResourceManager.GetObject(icon);
        }

        public Icon Icon { get; }
    }
}
