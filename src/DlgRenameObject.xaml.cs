/*
 * Shows an existing name and collects a replacement through two bound properties. The caller
 * passes the current name, checks whether ShowDialog returned true and then reads NewName.
 */
using System.ComponentModel;
using System.Windows;

namespace MQTTspBSimulator
{
    public partial class DlgRenameObject : Window, INotifyPropertyChanged
    {
        private string currentName = "";
        public string CurrentName
        {
            get { return currentName; }
            set
            {
                if (currentName == value) { return; }

                currentName = value;
                NotifyPropertyChanged("CurrentName");
            }
        }

        private string newName = "";
        public string NewName
        {
            get { return newName; }
            set
            {
                if (newName == value) { return; }

                newName = value;
                NotifyPropertyChanged("NewName");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        /// <summary>
        /// DataContext is set before CurrentName so that the binding receives its change
        /// notification. NewName is not seeded from the current name.
        /// </summary>
        public DlgRenameObject(string currentName)
        {
            InitializeComponent();

            DataContext = this;

            CurrentName = currentName;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Only sets DialogResult and closes; NewName already holds whatever the binding wrote into
        /// it.
        /// </summary>
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        protected void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
    }
}
