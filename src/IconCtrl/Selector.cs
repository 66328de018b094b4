/*
 * Picks WPF data templates for XML nodes by element name or attribute, looking each template up by
 * resource key from the container. Each selector returns null when nothing matches. The "2"
 * variants differ from the others only in the keys they request. Every key must be defined in a
 * resource dictionary reachable from the container, since FindResource throws when a key is
 * missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace IconCtrl
{
    /// <summary>
    /// Holds no state or behavior; it has only a parameterless constructor.
    /// </summary>
    public class AnySelector
    {
        public AnySelector()
        {
        }
    }
    public class ElementTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Group nodes get GroupTemplate, and Element nodes are split by their type attribute.
        /// Element nodes must carry that attribute, because a missing one makes the indexer return
        /// null and .Value throw. Text and Viewbox share TextTemplate, and any other node name
        /// yields null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The container must be a FrameworkElement; otherwise the as-cast gives null and the
            // FindResource call fails.
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item; 
            if (node.Name == "Group")
            {
                return element.FindResource("GroupTemplate") as DataTemplate;
            }
            else if (node.Name == "Element")
            {
                if (node.Attributes["type"].Value == "TextBox")
                {
                    return element.FindResource("TextEntryTemplate") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Text")
                {
                    return element.FindResource("TextTemplate") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Viewbox")
                {
                    return element.FindResource("TextTemplate") as DataTemplate;
                }
                else
                {
                    return element.FindResource("ElementTemplate") as DataTemplate;
                }
            }
            return null;
        }
    }
    public class ElementTemplateSelector2 : DataTemplateSelector
    {
        /// <summary>
        /// Makes the same decision as ElementTemplateSelector with the "2" keys, except that
        /// TextBox entries still use the shared TextEntryTemplate.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            if (node.Name == "Group")
            {
                return element.FindResource("GroupTemplate2") as DataTemplate;
            }
            else if (node.Name == "Element")
            {
                if (node.Attributes["type"].Value == "TextBox")
                {
                    return element.FindResource("TextEntryTemplate") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Text")
                {
                    return element.FindResource("TextTemplate2") as DataTemplate;
                }
                else if (node.Attributes["type"].Value == "Viewbox")
                {
                    return element.FindResource("TextTemplate2") as DataTemplate;
                }
                else
                {
                    return element.FindResource("ElementTemplate2") as DataTemplate;
                }
            }
            return null;
        }
    }
    public class EditTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Only the presence of an Edit attribute matters, not its value; nodes without it get
        /// ModelTemplate.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;

            if (node.Attributes["Edit"] != null)
            {
                return element.FindResource("EditTemplate") as DataTemplate;
            }
            return element.FindResource("ModelTemplate") as DataTemplate;
        }
    }
    public class EditTemplateSelector2 : DataTemplateSelector
    {
        /// <summary>
        /// Resolves EditTemplate2 for nodes with an Edit attribute of any value and ModelTemplate2
        /// for the rest.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;

            if (node.Attributes["Edit"] != null)
            {
                return element.FindResource("EditTemplate2") as DataTemplate;
            }
            return element.FindResource("ModelTemplate2") as DataTemplate;
        }
    }
    public class PortTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// inport is checked before outport, and outport before biport. inport and outport must
        /// exist on every node, while biport is optional. A node with none of them set to "True"
        /// gets null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            XmlNode node = (XmlNode)item;
            if (node.Attributes["inport"].Value == "True")
            {
                return element.FindResource("InPortTemplate") as DataTemplate;
            }
            else if (node.Attributes["outport"].Value == "True")
            {
                return element.FindResource("OutPortTemplate") as DataTemplate;
            }
            else if (node.Attributes["biport"] != null)
            {
                if (node.Attributes["biport"].Value == "True")
                {
                    return element.FindResource("BiPortTemplate") as DataTemplate;
                }
            }
            return null;
        }
    }

}
