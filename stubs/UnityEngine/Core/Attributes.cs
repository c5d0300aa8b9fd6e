// Stand-in for UnityEngine (Unity engine): the inspector and start-up attributes the scripts carry.
using System;

namespace UnityEngine
{
    /// <summary>Marks a private field as saved and copied by Instantiate.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Inspector header above a field.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>Header text.</summary>
        public readonly string header;

        /// <summary>Creates the header.</summary>
        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    /// <summary>Inspector tooltip of a field.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        /// <summary>Tooltip text.</summary>
        public readonly string tooltip;

        /// <summary>Creates the tooltip.</summary>
        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    /// <summary>Inspector slider range of a number field.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        /// <summary>Lowest value.</summary>
        public readonly float min;
        /// <summary>Highest value.</summary>
        public readonly float max;

        /// <summary>Creates the range.</summary>
        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    /// <summary>Inspector multi-line text box.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        /// <summary>Lowest line count.</summary>
        public readonly int minLines;
        /// <summary>Highest line count.</summary>
        public readonly int maxLines;

        /// <summary>Creates the text area.</summary>
        public TextAreaAttribute(int minLines, int maxLines)
        {
            this.minLines = minLines;
            this.maxLines = maxLines;
        }
    }

    /// <summary>A method reachable from the component's context menu (the host's "menu" command).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        /// <summary>Menu item text.</summary>
        public readonly string menuItem;

        /// <summary>Creates the menu item.</summary>
        public ContextMenu(string itemName)
        {
            menuItem = itemName;
        }
    }

    /// <summary>Editor menu entry that creates an asset of the class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        /// <summary>Default file name.</summary>
        public string fileName { get; set; }
        /// <summary>Menu path.</summary>
        public string menuName { get; set; }
        /// <summary>Menu order.</summary>
        public int order { get; set; }
    }

    /// <summary>Adds the required component types along with this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>Required type.</summary>
        public Type m_Type0;

        /// <summary>Requires one type.</summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    /// <summary>A static method run once at start (Engine.Start runs them).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>Runs after scene load.</summary>
        public RuntimeInitializeOnLoadMethodAttribute()
        {
        }
    }
}
