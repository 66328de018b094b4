/*
 * Loads a sample icon document, plus parameter and adsmap documents, from a "sample" folder next
 * to the executable. It hands them to the Editor control together with a small port-type table.
 * Each button handler then passes one command on to Editor, and undo and redo show the text Editor
 * returns in the window title. On save, the in-memory icon document is written to disk only after
 * Editor.Save returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using HistorySubcode = IconCtrl.HistorySubcode;
using System.Xml;

namespace IconEditor
{
    //
    // The caller's part: loads the sample icon into IconCtrl and gives its commands a button each.
    //
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built from the application's base directory rather than the working directory, so the
        /// sample files are found however the program is started.
        /// </summary>
        private readonly string _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
        private readonly XmlDocument _icon = new XmlDocument();

        public MainWindow()
        {
            InitializeComponent();
            _icon.Load(Path.Combine(_folder, "icon.xml"));
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(_icon.NameTable);
            // Binds the prefix "y" to the icon namespace URI, using a manager built on the icon
            // document's own name table; Editor.Load receives it alongside the icon root.
            nsmgr.AddNamespace("y", "urn:iconctrl:icon");
            XmlDocument parameters = new XmlDocument();
            parameters.Load(Path.Combine(_folder, "parameters.xml"));
            XmlDocument adsmap = new XmlDocument();
            adsmap.Load(Path.Combine(_folder, "adsmap.xml"));
            Dictionary<string, string> porttypes = new Dictionary<string, string>();
            // The only entry maps a port type code to its display name.
            porttypes.Add("PIP_L_PR", "Liquid Pipe");
            Editor.Load(_icon.DocumentElement, nsmgr, parameters, adsmap, porttypes);
        }

        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            // Reads the Tag of the element that raised the event as a string and uses it as the
            // tool name.
            Editor.Tool = (string)((FrameworkElement)e.OriginalSource).Tag;
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            Title = "Icon Editor - Undo " + Editor.Undo();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            Title = "Icon Editor - Redo " + Editor.Redo();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Editor.Delete();
        }

        private void Raise_Click(object sender, RoutedEventArgs e)
        {
            Editor.Raise(true);
        }

        private void Lower_Click(object sender, RoutedEventArgs e)
        {
            Editor.Raise(false);
        }

        private void RotateFlip_Click(object sender, RoutedEventArgs e)
        {
            // Parses the sender button's Tag as a HistorySubcode member name; Enum.Parse throws
            // ArgumentException if the Tag names no member.
            Editor.RotateFlip((HistorySubcode)Enum.Parse(typeof(HistorySubcode), (string)((Button)sender).Tag));
        }

        private void Group_Click(object sender, RoutedEventArgs e)
        {
            Editor.GroupSelection();
        }

        private void Ungroup_Click(object sender, RoutedEventArgs e)
        {
            Editor.Ungroup();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Editor.Save();
            // Writes to icon.saved.xml, so the icon.xml that was loaded stays unchanged.
            _icon.Save(Path.Combine(_folder, "icon.saved.xml"));
        }

        private void ExportSvg_Click(object sender, RoutedEventArgs e)
        {
            File.WriteAllText(Path.Combine(_folder, "icon.svg"), Editor.ExportSvg());
        }
    }
}
