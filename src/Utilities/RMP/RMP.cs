/*
 * Turns a remote call's outcome into a single-line XML string: a Result element wrapping one
 * serialized value, or a Fault element with the exception's type and message. Serialize recurses
 * through arrays and through the [Callable] properties of marked types.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace GARRETRA.EC.Utilities.RMP
{
    /// <summary>
    /// Serializes what a remote call hands to its host: strings and simple values, the [Callable]
    /// properties of [Remotable] and [Transferable] types, arrays of them, and faults.
    /// </summary>
    public static class RMP
    {
        public static string SerializeResult(string method, object value)
        {
            return new XElement("Result", new XAttribute("method", method), Serialize(value)).ToString(SaveOptions.DisableFormatting);
        }

        public static string SerializeFault(string method, Exception ex)
        {
            return new XElement("Fault", new XAttribute("method", method),
                new XAttribute("type", ex.GetType().FullName), ex.Message).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Serialize(object value)
        {
            if (value == null)
                return new XElement("Null");
            if (value is string)
                return new XElement("String", value);

            Type type = value.GetType();
            // The element is named by the type: 5 gives <Int32>5</Int32>, and an enum gives its
            // member name. DateTime and decimal are not primitive and land in the Object branch.
            if (type.IsPrimitive || type.IsEnum)
                return new XElement(type.Name, Convert.ToString(value, CultureInfo.InvariantCulture));

            Array array = value as Array;
            if (array != null)
            {
                // The type attribute names the element type: a string[] gives type="String", and
                // its null items become Null.
                XElement items = new XElement("Array", new XAttribute("type", type.GetElementType().Name));
                foreach (object item in array)
                    items.Add(Serialize(item));
                return items;
            }

            XElement obj = new XElement("Object", new XAttribute("type", type.Name));
            // Inheritance finds [Remotable] on a base class but not [Transferable], whose usage
            // sets Inherited = false; an unmarked type yields an empty Object.
            if (type.IsDefined(typeof(RemotableAttribute), true) || type.IsDefined(typeof(TransferableAttribute), true))
            {
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.IsDefined(typeof(CallableAttribute), true) && property.GetIndexParameters().Length == 0)
                        obj.Add(new XElement("Property", new XAttribute("name", property.Name), Serialize(property.GetValue(value, null))));
                }
            }
            return obj;
        }
    }
}
