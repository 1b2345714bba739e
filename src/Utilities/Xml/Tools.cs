namespace GARRETRA.EC.Utilities.Xml
{
    /// <summary>
    /// XML helpers (DirectoryService names this class by an alias).
    /// </summary>
    public static class Tools
    {
    }

    /// <summary>
    /// XML signing helpers (DirectoryService names this class by an alias).
    /// </summary>
    public static class XMLSigning
    {
    }
}
