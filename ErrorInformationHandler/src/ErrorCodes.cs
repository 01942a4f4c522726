namespace ErrorInformationHandler
{
    /// <summary>
    /// Values are not sequential and do not follow the 1xx/2xx headings; keep existing numbers
    /// stable because subscribers may store or compare them.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>
        /// Zero is the enum default, so an unset ErrorCode reads as Non.
        /// </summary>
        Non = 0,
        // ************************** PJLink (1xx)
        // ************************ Connect
        TvComm = 11, // unvalid responses (empty read, ERRA, auth)
        TvIpConfig = 13, // can't get vals from ET ext

        // ************************ TX
        TxtOutOfRng = 14,  // exceeded 128 chars
        ExecuteCmd = 15, // unexpected response
        GetState = 16, // unexpected response

        // ************************ Sources
        SrcOutOfRng = 17, // caller gave wrong Src value

        // ***  2xx links
        LnkOutOfRng = 23,  // caller gave wrong Lnk value
        NoMAC = 24
    }
}
