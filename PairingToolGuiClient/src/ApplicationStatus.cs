namespace PairingToolGuiClient
{
    /// <summary>
    /// Overall state of the pairing tool. It decides what the settings page's admin row shows and
    /// does.
    /// </summary>
    public enum ApplicationStatus
    {
        None,
        CheckingThePairedDevice,
        Active,
        Deactive,
        /// <summary>
        /// Tested before Deactive by the settings page, and treated as always having an OBR
        /// configuration.
        /// </summary>
        ObrReady,//Acitve Pairing tool in OBR mode
        Downloading,
        Disabling,
        Enabling
    }
}
