// Small TreeView-based replacement for Syncfusion's SfTreeGrid (the vendor's control is not served): it
// holds only the members MainWindow uses, shows each row's Columns as text side by side, and raises
// NodeExpanded / NodeCollapsed when a row is expanded or collapsed.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeGrid")]

namespace Syncfusion.UI.Xaml.TreeGrid
{
    public enum TreeColumnSizer
    {
        None,
        Auto
    }

    public class SfTreeGrid : TreeView
    {
        public string ChildPropertyName { get; set; }
        public bool AutoGenerateColumns { get; set; }
        public TreeColumnSizer ColumnSizer { get; set; }
        public string ExpanderColumn { get; set; }
        public Collection<TreeGridTextColumn> Columns { get; } = new Collection<TreeGridTextColumn>();
        public TreeGridColumnSizer TreeGridColumnSizer { get; } = new TreeGridColumnSizer();

        public event EventHandler<NodeExpandedEventArgs> NodeExpanded;
        public event EventHandler<NodeCollapsedEventArgs> NodeCollapsed;

        public SfTreeGrid()
        {
            AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler((sender, e) =>
                NodeExpanded?.Invoke(this, new NodeExpandedEventArgs { Node = CreateNode((TreeViewItem)e.OriginalSource) })));
            AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler((sender, e) =>
                NodeCollapsed?.Invoke(this, new NodeCollapsedEventArgs { Node = CreateNode((TreeViewItem)e.OriginalSource) })));
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // Columns are read only once, here. Unlike Syncfusion's SfTreeGrid, this stub does not
            // show columns added later, and it shows no header row, because HeaderText is never
            // used; AutoGenerateColumns, ColumnSizer and ExpanderColumn are ignored as well.
            foreach (TreeGridTextColumn column in Columns)
            {
                var cell = new FrameworkElementFactory(typeof(TextBlock));
                cell.SetBinding(TextBlock.TextProperty, new Binding(column.MappingName));
                cell.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
                row.AppendChild(cell);
            }

            ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding(ChildPropertyName), VisualTree = row };
        }

        // Only rows that have been shown have containers, so a never-expanded row gets no child nodes.
        private static TreeNode CreateNode(TreeViewItem item)
        {
            var node = new TreeNode { Item = item.DataContext };
            foreach (object child in item.Items)
            {
                if (item.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem childItem)
                {
                    node.ChildNodes.Add(CreateNode(childItem));
                }
            }

            return node;
        }
    }

    public class TreeGridTextColumn
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
    }

    // Rows size to their text, so there are no column widths to reset or refresh.
    public class TreeGridColumnSizer
    {
        public void ResetAutoCalculationforAllColumns() { }
        public void Refresh() { }
    }

    public class TreeNode
    {
        public object Item { get; set; }
        public TreeNodes ChildNodes { get; } = new TreeNodes();
        public bool HasChildNodes => ChildNodes.Count > 0;
    }

    public class TreeNodes : List<TreeNode>
    {
    }

    public class NodeExpandedEventArgs : EventArgs
    {
        public TreeNode Node { get; set; }
    }

    public class NodeCollapsedEventArgs : EventArgs
    {
        public TreeNode Node { get; set; }
    }
}
