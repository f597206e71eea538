/*
 * A SOAP-over-HTTP client proxy for a remote update service, plus the XML-serialized classes for
 * its update response. Each of the five operations has a blocking method built on
 * SoapHttpClientProtocol.Invoke and a Begin/End pair built on BeginInvoke/EndInvoke. Each pair
 * shares the SOAP metadata of the attributed synchronous method, which is found through the name
 * string passed in. cUpdate carries an error message and code plus arrays of cFiles, cRun and
 * cPlugin, and each cPlugin nests its own cRun and cIsInstalled arrays. The three upload
 * operations are UploadStart, UploadData and UploadEnd, and nothing in this class enforces an
 * order among them. Warning 1591 for missing XML doc comments is switched off for the whole file
 * and restored after the last class.
 */
#pragma warning disable 1591

namespace Dalmemex.Tools.de.dalmemex.soap1 {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="UpServiceSoap", Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class UpService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public UpService() {
            // Invoke and BeginInvoke read Url on each request, so a caller can assign another
            // endpoint after construction and the same instance will use it.
            this.Url = "https://soap.dalmemex.de/updateservice/Main.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.dalmemex.de/updateservice/Main.asmx/GetUpdate", RequestNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", ResponseNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public cUpdate GetUpdate(int AppId, string DebugPfad) {
            // Invoke serializes the array elements, in order, as the children of the wrapped
            // request element, sends the request and waits for the reply. A SOAP fault from the
            // server surfaces as a SoapException.
            object[] results = this.Invoke("GetUpdate", new object[] {
                        AppId,
                        DebugPfad});
            // Invoke places the return value first and any out parameters after it, so with no out
            // parameters the array holds only the return value at index 0.
            return ((cUpdate)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetUpdate(int AppId, string DebugPfad, System.AsyncCallback callback, object asyncState) {
            // The string must match the synchronous method's name exactly, because that name is
            // how its SOAP action and namespaces are found. The callback runs when the reply
            // arrives, and asyncState comes back unchanged on the IAsyncResult.
            return this.BeginInvoke("GetUpdate", new object[] {
                        AppId,
                        DebugPfad}, callback, asyncState);
        }
        
        /// <remarks/>
        public cUpdate EndGetUpdate(System.IAsyncResult asyncResult) {
            // EndInvoke waits for the call started by BeginGetUpdate to finish and rethrows any
            // fault or transport error. Passing it an IAsyncResult from another operation gives a
            // result array of the wrong shape.
            object[] results = this.EndInvoke(asyncResult);
            // The cast matches the type that the GetUpdate metadata told the serializer to
            // produce.
            return ((cUpdate)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.dalmemex.de/updateservice/Main.asmx/GetFile", RequestNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", ResponseNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetFile(int AppId, string DebugPfad, string FileName) {
            // The arguments are sent in parameter order (AppId, DebugPfad, FileName), which must
            // match the service's request element order.
            object[] results = this.Invoke("GetFile", new object[] {
                        AppId,
                        DebugPfad,
                        FileName});
            // The response element is declared base64Binary, so the serializer decodes its base64
            // text into this array before it is returned.
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetFile(int AppId, string DebugPfad, string FileName, System.AsyncCallback callback, object asyncState) {
            // This call shares GetFile's metadata through the name, including the base64Binary
            // return mapping.
            return this.BeginInvoke("GetFile", new object[] {
                        AppId,
                        DebugPfad,
                        FileName}, callback, asyncState);
        }
        
        /// <remarks/>
        public byte[] EndGetFile(System.IAsyncResult asyncResult) {
            // The same rules apply as for EndGetUpdate, and the result decodes to the same byte
            // array that GetFile would return.
            object[] results = this.EndInvoke(asyncResult);
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.dalmemex.de/updateservice/Main.asmx/UploadStart", RequestNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", ResponseNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UploadStart(string strCustId, string strAppId) {
            // Both identifiers travel as strings here, while GetUpdate and GetFile send their
            // application id as an int.
            object[] results = this.Invoke("UploadStart", new object[] {
                        strCustId,
                        strAppId});
            // The unboxing cast throws if the reply carried no boolean, because a null element
            // cannot be unboxed to bool.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUploadStart(string strCustId, string strAppId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("UploadStart", new object[] {
                        strCustId,
                        strAppId}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndUploadStart(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.dalmemex.de/updateservice/Main.asmx/UploadData", RequestNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", ResponseNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UploadData(int iPartId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] bData) {
            // bData goes out base64-encoded, so the XML text is about four thirds of the byte
            // count. For example, a 3000-byte part becomes 4000 characters.
            object[] results = this.Invoke("UploadData", new object[] {
                        iPartId,
                        bData});
            // A false reply is returned as is, so the caller has to check it itself, because only
            // faults and transport errors raise exceptions.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUploadData(int iPartId, byte[] bData, System.AsyncCallback callback, object asyncState) {
            // No base64Binary attribute appears on this parameter, yet the encoding still follows
            // UploadData, whose metadata is found by the name passed here.
            return this.BeginInvoke("UploadData", new object[] {
                        iPartId,
                        bData}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndUploadData(System.IAsyncResult asyncResult) {
            // This completes a BeginUploadData call and returns the same boolean that UploadData
            // would.
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.dalmemex.de/updateservice/Main.asmx/UploadEnd", RequestNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", ResponseNamespace="http://soap.dalmemex.de/updateservice/Main.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UploadEnd() {
            // An empty argument array yields a wrapper element with no children, which matches the
            // parameterless signature.
            object[] results = this.Invoke("UploadEnd", new object[0]);
            // The same unboxing rule as in UploadStart applies to this reply.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUploadEnd(System.AsyncCallback callback, object asyncState) {
            // This shares UploadEnd's metadata and sends the same empty argument array.
            return this.BeginInvoke("UploadEnd", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndUploadEnd(System.IAsyncResult asyncResult) {
            // Errors from the asynchronous call surface here, not inside the callback.
            object[] results = this.EndInvoke(asyncResult);
            // The result is unboxed exactly as in the synchronous UploadEnd.
            return ((bool)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class cUpdate {
        
        /// <remarks/>
        public string ErrorMessage;
        
        /// <remarks/>
        public int ErrorCode;
        
        /// <remarks/>
        public cFiles[] Files;
        
        /// <remarks/>
        public cRun[] Run;
        
        /// <remarks/>
        public cPlugin[] Plugin;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class cFiles {
        
        /// <remarks/>
        public string Name;

        /// <remarks/>
        public Version Version;
        
        /// <remarks/>
        public string MD5HASH;
        
        /// <remarks/>
        public double Size;
        
        /// <remarks/>
        public string DownloadUrl;

        /// <remarks/>
        public System.DateTime LastWriteTime;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class Version {

    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class cIsInstalled {
        
        /// <remarks/>
        public string Type;
        
        /// <remarks/>
        public string Pfad;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class cPlugin {
        
        /// <remarks/>
        public string Name;
        
        /// <remarks/>
        public string DownloadPfad;
        
        /// <remarks/>
        public string Parameter;
        
        /// <remarks/>
        public cRun[] Run;
        
        /// <remarks/>
        public cIsInstalled[] IsInstalled;
    }
    /// <summary>
    /// cRun is mapped both from cUpdate.Run and from each cPlugin.Run. The namespace in the XmlType
    /// attribute has to match the service's, otherwise the serializer would not map those elements
    /// to this class.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://soap.dalmemex.de/updateservice/Main.asmx")]
    public class cRun {
        /// <remarks/>
        public string Typ;
        
        /// <remarks/>
        public string Name;
        
        /// <remarks/>
        public string Pfad;
        
        /// <remarks/>
        public string Parameter;
    }
}

#pragma warning restore 1591
