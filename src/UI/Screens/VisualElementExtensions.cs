using UnityEngine.UIElements;

namespace Hellmets.UI.Screens
{
    /// <summary>
    /// Small helpers the screens share.
    /// </summary>
    public static class VisualElementExtensions
    {
        public static void SetVisible(this VisualElement element, bool visible)
        {
            // Uses display rather than visibility, so a hidden element takes no layout space.
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public static Label AddLabel(this VisualElement parent, string className, string text = "")
        {
            // Text defaults to empty, so labels filled later start blank.
            var label = new Label { text = text };
            label.AddToClassList(className);
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// Added as the last child, so it is drawn over its earlier siblings.
        /// </summary>
        public static VisualElement AddBox(this VisualElement parent, string className)
        {
            var box = new VisualElement();
            box.AddToClassList(className);
            parent.Add(box);
            return box;
        }
    }
}
