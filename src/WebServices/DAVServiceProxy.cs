/*
 * SOAP client for the DAV service. Each public method passes its operation name and arguments to
 * the base class's Invoke. The method's SoapDocumentMethod attribute sets the SOAPAction and the
 * wrapped, literal message shape. For an operation that returns a value, the result is element 0
 * of the array Invoke returns, cast to the declared type. The class holds no state of its own; the
 * endpoint and credentials are kept by the base class.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using Microsoft.Web.Services3;

namespace GARRETRA.EC.Directory.WebServices
{
    /// <summary>
    /// SOAP client of the WIP DAV service: document/literal calls whose parameters and result are
    /// wrapped in elements named after the operation. Paths are SBIPs; a failure comes back as a
    /// SoapException.
    /// </summary>
    [WebServiceBinding(Name = "DAVServiceSoapBinding", Namespace = DAVServiceProxy.c_Namespace)]
    public class DAVServiceProxy : WebServicesClientProtocol
    {
        /// <summary>
        /// This value serves as the binding namespace, the namespace of every request and response
        /// wrapper element, and the prefix of every SOAPAction, so changing it changes every
        /// message sent.
        /// </summary>
        internal const string c_Namespace = "urn:GARRETRA:WIP:DAVService";

        /// <summary>
        /// The SOAPAction here is "urn:GARRETRA:WIP:DAVService/folderExists". The string passed to
        /// Invoke must equal the method name, because Invoke finds the method's SOAP settings by
        /// that name.
        /// </summary>
        [SoapDocumentMethod(c_Namespace + "/folderExists", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool folderExists(string path)
        {
            // Invoke returns the response's values as an object array; element 0 holds the return
            // value, which is unboxed to bool.
            return (bool)Invoke("folderExists", new object[] { path })[0];
        }

        [SoapDocumentMethod(c_Namespace + "/itemExists", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool itemExists(string path)
        {
            return (bool)Invoke("itemExists", new object[] { path })[0];
        }

        /// <summary>
        /// The base64Binary data type sends the byte array as base64 text inside its parameter
        /// element.
        /// </summary>
        [SoapDocumentMethod(c_Namespace + "/createItem", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void createItem(string path, [System.Xml.Serialization.XmlElement(DataType = "base64Binary")] byte[] contents)
        {
            // Invoke pairs arguments with parameters by position, so the array must list path
            // before contents, as the signature does.
            Invoke("createItem", new object[] { path, contents });
        }

        [SoapDocumentMethod(c_Namespace + "/updateItem", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void updateItem(string path, [System.Xml.Serialization.XmlElement(DataType = "base64Binary")] byte[] contents)
        {
            Invoke("updateItem", new object[] { path, contents });
        }

        /// <summary>
        /// This return attribute has the response element read as base64 and turned back into a
        /// byte array.
        /// </summary>
        [SoapDocumentMethod(c_Namespace + "/getItem", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElement(DataType = "base64Binary")]
        public byte[] getItem(string path)
        {
            return (byte[])Invoke("getItem", new object[] { path })[0];
        }

        [SoapDocumentMethod(c_Namespace + "/renameFolder", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void renameFolder(string path, string newName)
        {
            Invoke("renameFolder", new object[] { path, newName });
        }

        [SoapDocumentMethod(c_Namespace + "/renameItem", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void renameItem(string path, string newName)
        {
            Invoke("renameItem", new object[] { path, newName });
        }

        [SoapDocumentMethod(c_Namespace + "/deleteFolder", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void deleteFolder(string path)
        {
            Invoke("deleteFolder", new object[] { path });
        }

        [SoapDocumentMethod(c_Namespace + "/deleteItem", RequestNamespace = c_Namespace, ResponseNamespace = c_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void deleteItem(string path)
        {
            Invoke("deleteItem", new object[] { path });
        }
    }
}
