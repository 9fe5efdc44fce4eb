/*
 * Workflow step that turns an input URL into a shortened link and writes it to the bitlyUrl
 * output. It normalizes the URL, looks up a key in configuration records and calls a shortening
 * web service. Configuration is read first from the ppds_configsettings entity and, only when that
 * yields no usable key, from ppdsdev_configentry. Each source needs a token row, a confirmed
 * LicenseKeyStatus and a non-empty Bitly_API_Key value. GetConfigEntries uses EntityExists to
 * check that the entity is defined before querying it, so a missing entity reads as no rows. When
 * no key is found, or the service reply is not OK, the output falls back to the URL itself.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Activities;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Services.Protocols;

namespace TelriNia.Xrm.PowerPack.PowerBitly.Workflows
{
    public class Bitly : CodeActivity
    {
        [Input("TargetUrl")]
        public InArgument<string> sourceurl { get; set; }

        /// <summary>
        /// Receives the shortened link, or the normalized input URL when no key is configured.
        /// </summary>
        [Default("www.default.com")]
        [Output("bitlyUrl")]
        public OutArgument<string> bitlyUrl { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            try
            {
                #region setup

                //Create the tracing service
                ITracingService tracingService = executionContext.GetExtension<ITracingService>();
                // Create the context
                IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
                if (context != null)
                {
                    tracingService.Trace("Found context");
                }

                //Create the OrgService.
                IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                // The service is created for the user the workflow runs as, so the config queries
                // and metadata requests below are subject to that user's permissions.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                if (service != null)
                {
                    tracingService.Trace("Found org service");
                }
                #endregion

                string sourceurlval = sourceurl.Get(executionContext);
                var splitUrl = sourceurlval.Split('.');
                if (!splitUrl[0].StartsWith("http://") && !splitUrl[0].StartsWith("https://"))
                {
                    sourceurlval = string.Format("http://{0}", sourceurlval);
                }
                string url = Uri.EscapeDataString(sourceurlval);
                // Filled from the Bitly_API_Key entry's value field; stays empty when no
                // configuration source yields a key.
                string bitlyUserName = string.Empty;

                #region Get BitlyInfo From CRM Config

                // Four lookup descriptors: two for the ppds_configsettings entity and two for
                // ppdsdev_configentry. Each pair names the token row and the API key row by the
                // value of their name field.
                var bitlyUserNameObject = new ConfigEntityInfo
                {
                    EntityName = "ppds_configsettings",
                    NameField = "ppds_name",
                    ValueField = "ppds_value",
                    NameFieldValue = "Bitly_OAuth_Token"
                };
                ConfigEntityInfo bitlyApiKeyObject = new ConfigEntityInfo
                {
                    EntityName = "ppds_configsettings",
                    NameField = "ppds_name",
                    ValueField = "ppds_value",
                    NameFieldValue = "Bitly_API_Key",
                }; 
                var bitlyUserNameObjectPPDS = new ConfigEntityInfo
                {
                    EntityName = "ppdsdev_configentry",
                    NameField = "ppdsdev_name",
                    ValueField = "ppdsdev_value",
                    NameFieldValue = "Bitly_OAuth_Token"
                };
                ConfigEntityInfo bitlyApiKeyObjectPPDS = new ConfigEntityInfo
                {
                    EntityName = "ppdsdev_configentry",
                    NameField = "ppdsdev_name",
                    ValueField = "ppdsdev_value",
                    NameFieldValue = "Bitly_API_Key",
                };


                    // Becomes true only once a non-empty key has been read; it decides both
                    // whether the second source is tried and whether the web service is called.
                    bool haveValidValues = false;
                var configResultsDefault = GetConfigEntries(bitlyUserNameObject, service);
                // The token row must exist with a non-null value before the registration check
                // runs; only the first returned row is looked at.
                if (configResultsDefault.Entities.Count > 0 && configResultsDefault[0].GetAttributeValue<object>(bitlyUserNameObject.ValueField) != null)
                {
                    // Registration is checked for the "Bitly" product and this organization using
                    // the token descriptor; without confirmation the key row is never read.
                    LicenseKeyStatus licenseKeyStatusDefault = new LicenseKeyStatus(bitlyUserNameObject, "Bitly", context.OrganizationId, context.OrganizationName, service);
                    if (licenseKeyStatusDefault.CurrentRegistrationConfirmed)
                    {
                        var bitlyApiKeyResultsDefault = GetConfigEntries(bitlyApiKeyObject, service);
                        if (bitlyApiKeyResultsDefault.Entities.Count > 0)
                        {
                            // An empty string and a null both count as no key, leaving
                            // haveValidValues false.
                            if (bitlyApiKeyResultsDefault[0].GetAttributeValue<string>(bitlyApiKeyObject.ValueField) != String.Empty && bitlyApiKeyResultsDefault[0].GetAttributeValue<string>(bitlyApiKeyObject.ValueField) != null)
                            {
                                bitlyUserName = bitlyApiKeyResultsDefault[0].GetAttributeValue<string>(bitlyApiKeyObject.ValueField);
                                haveValidValues = true;
                            }
                            else
                            {
                                haveValidValues = false;
                            }
                        }
                    }
                }
                // The ppdsdev_configentry entries are consulted only when the default entity gave
                // no usable key, so a key there never replaces a valid default one.
                if (!haveValidValues)
                {
                //Check for overrides
                var configResultsOverrides = GetConfigEntries(bitlyUserNameObjectPPDS, service);
                if (configResultsOverrides.Entities.Count > 0 && configResultsOverrides[0].GetAttributeValue<object>(bitlyUserNameObjectPPDS.ValueField) != null)
                {
                    LicenseKeyStatus licenseKeyStatus = new LicenseKeyStatus(bitlyUserNameObjectPPDS, "Bitly", context.OrganizationId, context.OrganizationName, service);
                    if (licenseKeyStatus.CurrentRegistrationConfirmed)
                    {
                        var bitlyApiKeyResults = GetConfigEntries(bitlyApiKeyObjectPPDS, service);
                        if (bitlyApiKeyResults.Entities.Count > 0)
                        {
                            if (bitlyApiKeyResults[0].GetAttributeValue<string>(bitlyApiKeyObjectPPDS.ValueField) != String.Empty && bitlyApiKeyResults[0].GetAttributeValue<string>(bitlyApiKeyObjectPPDS.ValueField) != null)
                            {
                                bitlyUserName = bitlyApiKeyResults[0].GetAttributeValue<string>(bitlyApiKeyObjectPPDS.ValueField);
                                haveValidValues = true;
                            }
                            else
                            {
                                haveValidValues = false;
                            }
                        }
                    }
                }
                }

                #endregion
                if (haveValidValues)
                {
                    string bitlyLink = CallBitly(url, bitlyUserName);
                    bitlyUrl.Set(executionContext, bitlyLink.ToString());
                }
                else
                {
                    bitlyUrl.Set(executionContext, sourceurlval);
                }
            }

            #region exception handling

            catch (SoapException ex)
            {
                // Every failure is rethrown as a plain Exception whose message carries this prefix
                // and the original exception text. This includes web errors and the WebException
                // that GetResponse raises on a non-success HTTP status.
                throw new Exception(string.Format("Microsoft.Crm.Sdk.Fault.FaultException: {0}", ex));
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Microsoft.Crm.Sdk.Fault.FaultException: {0}", ex));
            }

            #endregion
        }

        /// <summary>
        /// Returns all columns of each record of the described entity whose name field equals
        /// NameFieldValue, or an empty collection when the entity is not defined. Callers read only
        /// element 0 and the query sets no order, so with duplicate names the chosen row is not
        /// fixed.
        /// </summary>
        private EntityCollection GetConfigEntries(ConfigEntityInfo configEntity, IOrganizationService orgService)
        {
            EntityCollection entityRetrieved = new EntityCollection();

            if (EntityExists(configEntity, orgService))
            {
                ConditionExpression nameFieldCondition = new ConditionExpression();
                nameFieldCondition.AttributeName = configEntity.NameField;
                nameFieldCondition.Operator = ConditionOperator.Equal;
                nameFieldCondition.Values.Add(configEntity.NameFieldValue);

                FilterExpression entityFilter = new FilterExpression();
                entityFilter.Conditions.Add(nameFieldCondition);

                QueryExpression entityQuery = new QueryExpression(configEntity.EntityName);
                entityQuery.ColumnSet = new ColumnSet(true);
                entityQuery.ColumnSet.AllColumns = true;
                entityQuery.Criteria.AddFilter(entityFilter);

                entityRetrieved = orgService.RetrieveMultiple(entityQuery);
            }

            return entityRetrieved;
        }


        /// <summary>
        /// Asks the metadata service for the entity definition alone; any exception from that
        /// request, not only an unknown name, yields false.
        /// </summary>
        private bool EntityExists(ConfigEntityInfo configEntity, IOrganizationService crmService)
        {
            try
            {
                RetrieveEntityRequest entityRequest = new RetrieveEntityRequest();
                entityRequest.EntityFilters = EntityFilters.Entity;
                entityRequest.LogicalName = configEntity.EntityName;

                crmService.Execute(entityRequest);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Shape of the JSON reply. Because status_code, status_txt and data are marked required,
        /// deserialization throws when any of them is absent.
        /// </summary>
        [DataContract]
        public class BitlyShortenBody
        {
            [DataMember(IsRequired = true, Name = "status_code")]
            public string statusCode { get; set; }

            [DataMember(IsRequired = true, Name = "status_txt")]
            public string statusText { get; set; }

            [DataMember(IsRequired = true, Name = "data")]
            public Data data { get; set; }
        }

        /// <summary>
        /// All payload members are optional; only url is read, as the short link.
        /// </summary>
        [DataContract]
        public class Data
        {

            [DataMember(IsRequired = false, Name = "global_hash")]
            public string globalHash { get; set; }

            [DataMember(IsRequired = false, Name = "hash")]
            public string hash { get; set; }

            [DataMember(IsRequired = false, Name = "long_url")]
            public string longUrl { get; set; }

            [DataMember(IsRequired = false, Name = "new_hash")]
            public string newHash { get; set; }

            [DataMember(IsRequired = false, Name = "url")]
            public string shortUrl { get; set; }
        }

        /// <summary>
        /// Performs a GET with a 20-second timeout and returns data.url only when status_txt is
        /// "OK" and data is present. Otherwise, or when the key is empty, it returns the URL
        /// unescaped.
        /// </summary>
        private string CallBitly(string url, string bitlyUsername)
        {
            if (bitlyUsername != String.Empty)
            {
                string bitlyDetailsFromEmail = @"Microsoft_CRM_account \v login={0}&apiKey={1}";
                string bitlyUrl = string.Empty;
                // The key fills the first placeholder and the escaped URL the second.
                string uri = string.Format(bitlyDetailsFromEmail, bitlyUsername, url);
                
                StreamReader reader = null;
                HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
                request.Method = "GET";
                // Turns off the Expect: 100-continue handshake on the ServicePoint that this
                // request's host shares.
                request.ServicePoint.Expect100Continue = false;
                // Timeout is in milliseconds: 20000 means GetResponse throws after 20 seconds
                // without a reply.
                request.Timeout = 20000;
                request.ContentType = @"application/json; charset=utf-8";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream DataStream = response.GetResponseStream();
                reader = new StreamReader(DataStream);
                // The whole body is read as text before the response is closed and the text is
                // parsed.
                var responseFromServer = reader.ReadToEnd();
                response.Close();
                BitlyShortenBody x = DeSerializeJSON<BitlyShortenBody>(responseFromServer);
                if (x != null && x.statusText == "OK")
                {
                    if (x.data != null)
                    {
                        bitlyUrl = x.data.shortUrl;
                        return bitlyUrl;
                    }
                }
            }
            return Uri.UnescapeDataString(url);
        }

        /// <summary>
        /// Encodes the string as UTF-8 bytes and lets DataContractJsonSerializer map it onto T by
        /// the DataMember names.
        /// </summary>
        private T DeSerializeJSON<T>(string inputString)
        {
            var js = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(inputString));
            T x = (T)js.ReadObject(ms);
            return x;
        }

    }
}
