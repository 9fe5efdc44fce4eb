/*
 * Declares how a license key is fetched from a remote service and saved, and defines the JSON
 * reply shape for a key update.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Web.Services.Protocols;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }

    /// <summary>
    /// Success, ErrorMessage and LicenseKey map to JSON members of the same names.
    /// </summary>
    [DataContract]
    public class UpdateKeyResponse
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Encodes the JSON as UTF-8 and reads it into a new instance. Members missing from the
        /// JSON keep their defaults: false for Success and null for the strings.
        /// </summary>
        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            using (MemoryStream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(strJSON)))
            {
                var dcjs = new DataContractJsonSerializer(typeof(UpdateKeyResponse));
                return (UpdateKeyResponse)dcjs.ReadObject(stream);
            }
        }
    }
}
