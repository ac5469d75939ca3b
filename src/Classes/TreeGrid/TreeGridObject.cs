/*
 * A tree-grid node that raises property-change notifications, keeps a link to its parent and an
 * observable list of children, and derives its display path by walking up the parent links.
 * FullDisplayString joins the ancestor names, and Address drops the top segment of that path.
 * Branch nodes start out holding a shared placeholder child.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MQTTspBSimulator.Classes.TreeGrid
{
	class TreeGridObject : INotifyPropertyChanged
	{
		#region Attributes

		public string Name
        {
            set
            {
				if (name == value)
					return;
				name = value;
				// Address is derived from Name, so bindings to it are told to refresh as well.
				NotifyPropertyChanged("Name");
				NotifyPropertyChanged("Address");
			}
            get
            {
                return name;
            }
        }

        public string Type
		{
			set
			{
				if (type == value)
					return;
				type = value;
				NotifyPropertyChanged("Type");
			}
			get
			{
				return type;
			}
		}

		public DateTime Timestamp
		{
			set
			{
				if (timestamp == value)
					return;
				timestamp = value;
				// Only the formatted string is announced; the raw Timestamp raises no change of
				// its own.
				NotifyPropertyChanged("TimestampString");
			}
			get
			{
				return timestamp;
			}
		}

		public string TimestampString
		{
			get
			{
				// Branches show no time. Leaves convert to local time and format with the
				// culture's general date/long time pattern.
				if (IsBranch)
					return "";

				DateTime dt = Timestamp;
				dt = dt.ToLocalTime(); 

				return dt.ToString("G");
			}
		}

		public string ObjValue
		{
			set
			{
				if (objValue == value)
					return;
				objValue = value;
				NotifyPropertyChanged("ObjValue");
			}
			get
			{
				return objValue;
			}
		}

		public bool IsBranch
		{
			set
			{
				if (isBranch == value)
					return;
				isBranch = value;
				NotifyPropertyChanged("IsBranch");
			}
			get
			{
				return isBranch;
			}
		}

		public string Image
		{
			get
			{
				if (IsBranch)
					return "Resources/Folder.png";
				else
					return "Resources/tags.png";
			}
		}

		public TreeGridObject Parent
		{
			set
			{
				if (parent == value)
					return;
				parent = value;
				NotifyPropertyChanged("Parent");
			}
			get
			{
				return parent;
			}
		}

		public ObservableCollection<TreeGridObject> Children
		{
			set
			{
				if (children == value)
					return;
				children = value;
				NotifyPropertyChanged("Children");
			}
			get
			{
				return children;
			}
		}

		public string Address
		{
			get
			{
				string fullDisplayString = FullDisplayString;

				if (string.IsNullOrEmpty(fullDisplayString))
					return "";

				// A path "Group/Node/Device" splits into three segments, and those after the first
				// are rejoined as "Node/Device"; a path without '/' yields an empty address.
				string[] pathSegments = fullDisplayString.Split('/');

				if (pathSegments == null || pathSegments.Length < 1)
					return "";

				if (pathSegments.Length == 1)
					return "";

				string address = "";
				for ( uint cnt = 1; cnt < pathSegments.Length; cnt++)
                {
					if (cnt > 1)
						address += "/";

					 address += pathSegments[cnt];
				}

				return address;
			}
		}

		public string FullDisplayString
		{
			get
			{
				var displayString = Name;

				displayString = displayString == null ? "" : displayString;
				// Walks from this node up to the root, prefixing each ancestor's name. The
				// separator is skipped whenever the text built so far starts with "[", so
				// bracketed names attach directly to their parent.
				for (TreeGridObject parent = this;
					parent.parent != null;
					parent = parent.parent)
				{
					displayString = parent.parent.Name +
						(displayString.StartsWith("[") ? "" : MainWindow.MQTTSPB_SEPARATOR) +
						displayString;
				}
				return displayString;
			}
		}

		#endregion

		#region Constructors

		public TreeGridObject(string name, string type, DateTime timestamp, string objValue, bool isBranch, TreeGridObject parent)
		{
			this.Name = name;
			this.Type = type;
			this.Timestamp = timestamp;
			this.ObjValue = objValue;
			this.IsBranch = isBranch;
			this.Children = new ObservableCollection<TreeGridObject>();
			// Branches begin with the one shared placeholder instead of an empty list, so every
			// branch holds the same object until its Children are cleared or replaced.
			if (this.IsBranch)
				this.Children.Add(PLACEHOLDER_CHILDREN_OBJECT);
            this.Parent = parent;

		}

		#endregion

		#region Property Changed

		private string name = "";
		private string type = "";
		private DateTime timestamp = DateTime.MinValue;
		private string objValue = "";
		private bool isBranch;
		private TreeGridObject parent;
		private ObservableCollection<TreeGridObject> children;

		/// <summary>
		/// Built as a leaf: while this initializer runs, the field is still null, so a branch here
		/// would add null to its own children.
		/// </summary>
		private static TreeGridObject PLACEHOLDER_CHILDREN_OBJECT = new TreeGridObject(null, null, DateTime.MinValue, null, false, null);

		/// <summary>
		/// Starts with an empty handler, so the setters called from the constructor always have
		/// something to invoke.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };

		protected void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		#endregion
	}
}
