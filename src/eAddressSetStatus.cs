namespace Mpdb
{
    /// <summary>
    /// Status of an ESD device address assignment, passed to and returned by
    /// AddressAssignment.AssignNewAddress.
    /// </summary>
    public enum eAddressSetStatus
    {
        None,
        ArgumentFormatWarning,
        SameAddressAsPrevious,
        OverwriteWarning,
        ForceAddressSet,
        FileInUse,
        FileNotFound,
        FileAccessFailure
    }
}
