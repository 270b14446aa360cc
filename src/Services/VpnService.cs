using System.ComponentModel;
using System.Threading.Tasks;
using nordaria.Models;

namespace nordaria.Services
{
    public class VpnService : INotifyPropertyChanged
    {
        private static VpnService? _instance;
        public static VpnService Instance => _instance ??= new VpnService();
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Status { get; private set; } = "Disconnected";
        public bool IsConnected { get; private set; }
        public VpnServer? CurrentServer { get; private set; }
        public Task Connect(VpnServer server) => Task.CompletedTask;
        public void Disconnect() { }
    }
}
