/*
 * Base for tagged objects, adding an index lookup by inner text and a visibility bound to a named
 * XML attribute. ChangeVisibility normalizes the name and SetVisibility applies or clears the
 * binding.
 */
using System.Windows;
using System.Windows.Automation;

namespace IconCtrl
{
    public class TagObj : BaseObj
    {
        /// <summary>
        /// Empty means no visibility binding.
        /// </summary>
        protected string _visibilitymap = "";
        public virtual void TagAnchor(string id, Anchor anchor)
        {
        }
        /// <summary>
        /// Returns the position of the first node, among those the XPath selects from the document
        /// element, whose text equals value. With no match it returns the node count, e.g. 3 for
        /// three non-matching nodes.
        /// </summary>
        protected int MatchItem(System.Xml.XmlDocument doc, string element, string value)
        {
            System.Xml.XmlNodeList nodes = doc.DocumentElement.SelectNodes(element);
            int i= 0;
            foreach(System.Xml.XmlNode node in nodes)
            {
                if(node.InnerText == value) break;
                i++;
            }
            return i;
        }
    
        public void ChangeVisibility(string value)
        {
            // "----" and "None" both mean no visibility mapping.
            if (value == "----" || value == "None")
            {
                _visibilitymap = "";
            }
            else
            {
                _visibilitymap = value;
            }
            SetVisibility();
        }
        protected virtual void SetVisibility()
        {
            // Binds Visibility to /Attributes/<name> on the current data context. When unmapped,
            // any existing binding is removed so the element's own visibility value applies again.
            if (!string.IsNullOrEmpty(_visibilitymap))
            {
                System.Windows.Data.Binding binding = new System.Windows.Data.Binding();
                binding.XPath = "/Attributes/" + _visibilitymap;
                this.SetBinding(UIElement.VisibilityProperty, binding);
            }
            else
            {
                if (System.Windows.Data.BindingOperations.GetBinding(this, UIElement.VisibilityProperty) != null)
                {
                    System.Windows.Data.BindingOperations.ClearBinding(this, UIElement.VisibilityProperty);
                }
            }
        }
       
    }
}
