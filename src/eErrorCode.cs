namespace GARRETRA.EC.Directory
{
    /// <summary>
    /// What failed, as SDSException and MetadataException report it.
    /// </summary>
    public enum eErrorCode
    {
        Unexpected,
        Authentication,
        Connection,
        ConnectionLost,
        ConnectionRequired,
        UserCancel,
        NoProvider,
        NoPoolingSupport,
        MetadataMissing,
        XMLParse,
        GARRETRAOperation,
        GeneralLibrary,
        InvalidLibrarySpec,
        InvalidMVSFileName,
        IOMProvider,
        MaxTextLineLengthExceeded
    }

    /// <summary>
    /// More about a failure, where the error code alone does not say it.
    /// </summary>
    public enum eDetailCode
    {
        None,
        DomainLoginRequired
    }

    /// <summary>
    /// Where the content of metadata documents is kept (setting Directory.ContentService).
    /// </summary>
    public enum eContentService
    {
        None,
        Builtin,
        File,
        DAV,
        WIP
    }
}
