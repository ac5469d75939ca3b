/*
 * Root holder for a tree grid: an observable collection of top-level TreeGridObject nodes, created
 * empty by the constructor. Assigning the property raises a TreeGridObjects change only when a
 * different collection instance is set.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MQTTspBSimulator.Classes.TreeGrid
{
	class TreeGridViewModel : INotifyPropertyChanged
	{
		public ObservableCollection<TreeGridObject> TreeGridObjects
		{
			set
			{
				if (treeGridObjects == value)
					return;
				treeGridObjects = value;
				NotifyPropertyChanged("TreeGridObjects");
			}
			get
			{
				return treeGridObjects;
			}
		}

		private ObservableCollection<TreeGridObject> treeGridObjects;


		public TreeGridViewModel()
		{
			TreeGridObjects = new ObservableCollection<TreeGridObject>();
		}

		#region Property Changed

		public event PropertyChangedEventHandler PropertyChanged = delegate { };

		protected void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(info));
		}

		#endregion
	}
}
