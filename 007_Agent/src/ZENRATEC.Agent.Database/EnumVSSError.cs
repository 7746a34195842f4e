namespace ZENRATEC.Agent.Database
{
    // task result codes of a failed VSS snapshot: the Windows HRESULTs of these VSS errors
    public enum EnumVSSError
    {
        /// <summary>
        /// These are HRESULT bit patterns above int.MaxValue; unchecked lets them be cast to
        /// negative ints.
        /// </summary>
        ErrorHoldWritesTimeout = unchecked((int)0x80042314),     // VSS_E_HOLD_WRITES_TIMEOUT
        ErrorUnexpectedVSSError = unchecked((int)0x80042302),    // VSS_E_UNEXPECTED
        ErrorInvalidArgument = unchecked((int)0x80070057),       // E_INVALIDARG
        ErrorProviderNotRegistered = unchecked((int)0x80042304)  // VSS_E_PROVIDER_NOT_REGISTERED
    }
}
