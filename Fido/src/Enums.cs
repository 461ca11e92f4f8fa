namespace Fido.CTAP
{
    /// <summary>
    /// CTAP 2 authenticator commands, the first data byte of a CTAPHID_CBOR message. ClientPin
    /// requests (which ask for the PIN token) are labelled GetPinToken.
    /// </summary>
    public enum CborSubCommands : byte
    {
        MakeCredential = 0x01,
        GetAssertion = 0x02,
        GetInfo = 0x04,
        GetPinToken = 0x06
    }

    /// <summary>
    /// CTAP status codes, with the values of the CTAP 2 specification.
    /// </summary>
    public enum CtapStatusCode : byte
    {
        CTAP1_ERR_INVALID_COMMAND = 0x01,
        CTAP1_ERR_TIMEOUT = 0x05,
        CTAP2_ERR_OPERATION_DENIED = 0x27,
        CTAP2_ERR_KEEPALIVE_CANCEL = 0x2D
    }

    /// <summary>
    /// Status byte of a CTAPHID_KEEPALIVE message.
    /// </summary>
    public enum KeepaliveType : byte
    {
        Processing = 0x01,
        UserPresence = 0x02
    }
}
