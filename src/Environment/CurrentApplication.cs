using System;

namespace GARRETRA.EC.Environment
{
    /// <summary>
    /// Facts about the running application.
    /// </summary>
    public static class CurrentApplication
    {
        public static string SharedDataFolder
        {
            get { throw new NotImplementedException("issue 3: CurrentApplication.SharedDataFolder"); }
        }
    }
}
