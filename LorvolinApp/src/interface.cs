namespace LorvolinApp
{
    /// <summary>
    /// Values are fixed object numbers per TV and are combined with the TV number by CoMapper, so
    /// changing a value moves the bus object it maps to.
    /// </summary>
    public enum AppCos : uint
    {
        // DO NOT CHANGE
        // from old shopfloor project:
        //  - errors
        ErrorExistence = 1,
        LastError = 2,

        // tv properties
        OnOffControl = 10,
        OnOffState = 11,
        ProgramControl = 12,
        ProgramState = 13,
        ProgramNextPrevious = 14,
        SourceControl = 15,
        SourceState = 16,
        SpeakerOnOff = 20,
        SpeakerState = 21,
        MuteOnOff = 22,
        MuteState = 23,
        VolumeControl = 24,
        VolumeState = 25,
        VolumeUpDown = 26,
        VolumeUpDown5 = 27,
        TextControl = 30,
        Text = 31,
        StartBrowser = 32,

    }

    public enum NumberDefinitions : byte
    {
        /// <summary>
        /// Object offsets below assume exactly this number of TVs.
        /// </summary>
        TvCount = 4, // there are always exact 4 tvs

        // cos
        BrowserLinksOffset = 11, // at this one, browserLinks ends ( 40 ff with 4 TVs)
        BrowserLinksCount = 10,
        OsdTextsOffset = 1,
        OsdTextsCount = 10,

        HostNameParameterStartIndex = 21,
    }

}
