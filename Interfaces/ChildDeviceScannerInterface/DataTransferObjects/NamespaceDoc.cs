namespace ChildDeviceScannerInterface.DataTransferObjects
{
    /// <summary>
    /// Holds this namespace, which the Shell imports; the scanner's transfer objects are in
    /// ChildDeviceScannerInterface.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
