using System;

namespace GARRETRA.EC.Utilities.RMP
{
    /// <summary>
    /// A member a remote host may call or read; RMP serializes it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = true)]
    public sealed class CallableAttribute : Attribute
    {
    }

    /// <summary>
    /// A type whose [Callable] members RMP hands to a remote host.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class RemotableAttribute : Attribute
    {
    }

    /// <summary>
    /// A type a remote host may create and call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TransferableAttribute : Attribute
    {
    }

    /// <summary>
    /// A method whose result reaches a remote host through the proxy call, not as its return value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class AsynchronousAttribute : Attribute
    {
    }
}
