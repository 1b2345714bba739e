using System;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Marks a class whose calls are logged through log4net.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CompassLoggerAttribute : Attribute
    {
    }
}
