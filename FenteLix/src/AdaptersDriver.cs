namespace FenteLix
{
    internal sealed partial class Adapters
    {
        /// <summary>
        /// The name under which the NDIS filter driver is opened.
        /// </summary>
        private const string driverPath = "NDISRD";
    }
}
