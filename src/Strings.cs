namespace GARRETRA.EC.Directory
{
    /// <summary>
    /// The names the model shows for its built-in collections and objects.
    /// </summary>
    internal static class Strings
    {
        internal static string Servers { get { return "Servers"; } }
        internal static string Actions { get { return "Actions"; } }
        internal static string GARRETRAFolders { get { return "Folders"; } }
        internal static string LocalName { get { return "Local"; } }
        internal static string LocalDesc { get { return "The workspace server on this computer"; } }
        internal static string BoundLibraries { get { return "Bound Libraries"; } }
    }
}
