using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Zaltavik.App.Interop;

/// <summary>
/// Asks the Windows Network List Manager whether a connected network is categorised private
/// (or domain); address and availability changes raise <see cref="Changed"/>.
/// </summary>
public sealed class NetworkProfile : INetworkProfile, IDisposable
{
    private const int ConnectedNetworks = 0x01;
    private const int PublicCategory = 0;
    private static readonly Guid NetworkListManagerClass = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    /// <summary> Creates a new instance.</summary>
    public NetworkProfile()
    {
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    /// <summary>Raised on a system thread.</summary>
    public event EventHandler? Changed;

    /// <inheritdoc />
    public bool IsPrivateNetworkConnected()
    {
        var manager = (INetworkListManager)Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClass)!)!;
        try
        {
            var networks = manager.GetNetworks(ConnectedNetworks);
            var found = new INetwork[1];
            while (networks.Next(1, found, out var fetched) == 0 && fetched == 1)
            {
                // Domain-authenticated networks count as private: both are trusted categories.
                if (found[0].GetCategory() != PublicCategory)
                    return true;
            }
            return false;
        }
        finally
        {
            Marshal.ReleaseComObject(manager);
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
    }

    /// <summary>INetworkListManager, declared up to the one method used.</summary>
    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkListManager
    {
        IEnumNetworks GetNetworks(int flags);
    }

    /// <summary>IEnumNetworks, declared up to Next.</summary>
    [ComImport, Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IEnumNetworks
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object NewEnum();

        [PreserveSig]
        int Next(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] INetwork[] networks, out int fetched);
    }

    /// <summary>INetwork, declared up to GetCategory; the earlier slots only keep the layout.</summary>
    [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetwork
    {
        void GetName();
        void SetName();
        void GetDescription();
        void SetDescription();
        void GetNetworkId();
        void GetDomainType();
        void GetNetworkConnections();
        void GetTimeCreatedAndConnected();
        void IsConnectedToInternet();
        void IsConnected();
        void GetConnectivity();
        int GetCategory();
    }
}
