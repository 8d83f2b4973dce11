namespace Shared.Vpn
{
    public class VpnGateway
    {
        public string Id { get; set; }
        public string Hostname { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public int Weight { get; set; }
    }
}
