/*
 * Tests saving, listing, updating and deleting connection history entries through the shared
 * connection entries model. Each fact puts a GUID in the device name, so entries from other facts
 * or earlier runs can't match its lookups. Each fact deletes its own entry at the end.
 */
using System.Net;
using System.Net.NetworkInformation;
using Common;
using Communication.DirectEthernet;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Connections.Dao;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// Connection history entries kept in the app's connections database.
/// </summary>
public class ConnectionHistoryTests
{
    [Fact]
    public void Entry_IsSavedListedAndDeleted()
    {
        var model = AppServices.Get<IConnectionEntriesModel>();
        string name = "Plant " + Guid.NewGuid();
        // The interface's physical address is checked after the round trip through the database.
        var card = new DirectEthernetInterface { PhysicalAddress = PhysicalAddress.Parse("00-11-22-33-44-55"), Name = "\"eth1\" test card", OperationalStatus = OperationalStatus.Up };
        var entry = new ConnectionEntry(
            new ConnectionSettings(ConnectionType.IpDirect, IPAddress.Loopback, 8080, DirectEthernetType.IpPortSettings, DirectEthernetNetmask.C24, card),
            new DeviceSettings(BoilerControllerType.LTC3200) { DeviceName = name }, null) { LastUsed = DateTime.Now };

        // Returns true when a new entry is stored.
        Assert.True(model.AddOrUpdateEntry(entry));

        // Single with a predicate fails if the unique name is stored twice or not at all.
        var listed = Assert.Single(model.GetHistoryEntries(), x => x.DeviceName == name);
        Assert.Equal(card.PhysicalAddress, listed.ConnectionSettings.DirectEthernetInterface.PhysicalAddress);
        Assert.Equal(DirectEthernetNetmask.C24, listed.ConnectionSettings.DirectEthernetNetmask);
        // Address, netmask and interface must all come back from storage unchanged.
        Assert.Equal(IPAddress.Loopback, listed.ConnectionSettings.Address);

        // The entry read back from the history, not the original object, is the one deleted.
        Assert.True(model.DeleteEntry(listed));
        Assert.DoesNotContain(model.GetHistoryEntries(), x => x.DeviceName == name);
    }

    [Fact]
    public void AddOrUpdateEntry_ReportsAnUpdateOfAStoredEntryAsSuccess()
    {
        var model = AppServices.Get<IConnectionEntriesModel>();
        string name = "Plant " + Guid.NewGuid();
        var entry = new ConnectionEntry(new ConnectionSettings(ConnectionType.IpDirect, IPAddress.Loopback, 8080),
            new DeviceSettings(BoilerControllerType.LTC3200) { DeviceName = name }, null) { LastUsed = DateTime.Now };
        Assert.True(model.AddOrUpdateEntry(entry));

        var stored = Assert.Single(model.GetHistoryEntries(), x => x.DeviceName == name);
        // Changes the stored copy so the next call updates an existing entry rather than adding
        // one.
        stored.LastUsed = DateTime.Now;
        Assert.True(model.AddOrUpdateEntry(stored));
        // Removes the entry so it doesn't stay in the shared database.
        Assert.True(model.DeleteEntry(stored));
    }
}
