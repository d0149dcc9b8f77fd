namespace Visualization.App.ViewModel.SubContent.Configuration.Transfer
{
    /// <summary>
    /// Helper record to store ConnectionId and ConnectionName
    /// </summary>
    internal record struct ConnectionIdAndNameRecord(string ConnectionId, string ConnectionName);
}
