// Plain stand-in for Syncfusion's SfTreeGrid (the vendor's control is not served): it holds only the
// members MainWindow uses, lists its items as an ItemsControl does, and draws nothing of its own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeGrid")]

namespace Syncfusion.UI.Xaml.TreeGrid
{
    public enum TreeColumnSizer
    {
        None,
        Auto
    }

    public class SfTreeGrid : ItemsControl
    {
        public string ChildPropertyName { get; set; }
        public bool AutoGenerateColumns { get; set; }
        public TreeColumnSizer ColumnSizer { get; set; }
        public string ExpanderColumn { get; set; }
        public Collection<TreeGridTextColumn> Columns { get; } = new Collection<TreeGridTextColumn>();
        public TreeGridColumnSizer TreeGridColumnSizer { get; } = new TreeGridColumnSizer();

#pragma warning disable CS0067 // never raised: the stand-in shows no nodes to expand or collapse
        public event EventHandler<NodeExpandedEventArgs> NodeExpanded;
        public event EventHandler<NodeCollapsedEventArgs> NodeCollapsed;
#pragma warning restore CS0067
    }

    public class TreeGridTextColumn
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
    }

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
