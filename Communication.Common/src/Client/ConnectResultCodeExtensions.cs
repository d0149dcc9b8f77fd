/*
 * Only Success and Cancelled count as non-errors, so any other connect result code, listed or not,
 * makes IsError return true.
 */
namespace Communication.Common.Client
{
    public static class ConnectResultCodeExtensions
    {
        public static bool IsError(this ConnectResultCode connectResult)
        {
            switch (connectResult)
            {
                case ConnectResultCode.Success:
                case ConnectResultCode.Cancelled:
                    return false;
                default:
                    return true;
            }
        }
    }
}
