/*
 * Holds the state of one distribution for a bound view: an identifier, the data description, the
 * archive path, a source MAC and the target clients with their progress. The class and its nested
 * client type both implement change notification, but only PCName and Progress raise it on their
 * own. The other properties stay silent unless a caller invokes the public OnPropertyChanged.
 */
using DataTransferLibrary;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SharedLibrary
{
    public class Distribution : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each new instance gets a fresh Guid unless a caller assigns one.
        /// </summary>
        public Guid ID { get; set; } = Guid.NewGuid();
        public DataInfo DataInfo { get; set; } = new DataInfo();
        public string ZipPath { get; set; } = string.Empty;
        public string SourceMac { get; set; } = string.Empty;
        public ObservableCollection<ClientData> Clients { get; set; } = [];

        public class ClientData : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            public void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private string _pcName = string.Empty;
            public string PCName
            {
                get => _pcName;
                set { _pcName = value; OnPropertyChanged(nameof(PCName)); }
            }
            public string MAC { get; set; } = string.Empty;

            private int _progress;
            public int Progress
            {
                get => _progress;
                set
                {
                    // The event fires on every set, even when the value is unchanged, and no range
                    // is enforced.
                    _progress = value;
                    OnPropertyChanged(nameof(Progress)); // Benachrichtigung, wenn Progress gesetzt wird
                }
            }

            public long TransferredBytes { get; set; }
        }
    }
}
