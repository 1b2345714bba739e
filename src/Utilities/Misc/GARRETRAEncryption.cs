using System;

namespace GARRETRA.EC.Utilities.Misc
{
    public static class GARRETRAEncryption
    {
        public static string Encrypt(string password)
        {
            throw new NotImplementedException("issue 3: GARRETRAEncryption.Encrypt");
        }
    }
}
