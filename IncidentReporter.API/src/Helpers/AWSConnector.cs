/*
 * Wraps one Amazon SNS client for mobile push. It registers device tokens as platform endpoints,
 * reads and changes their attributes, subscribes them to topics, publishes messages and deletes
 * endpoints or subscriptions. Every method goes through the single client built in the
 * constructor, and Dispose releases that client, so the instance cannot be reused afterwards. The
 * plain methods let SDK exceptions propagate and turn a non-OK status into an empty or false
 * result. The Try methods treat a blank, missing or invalid ARN as already gone. Both publish
 * methods share GetFormattedMessage, which builds the per-platform JSON body.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    public class AWSConnector :IDisposable
    {
        private AmazonSimpleNotificationServiceClient _snsServiceClient;
        /// <summary>
        /// Makes Dispose idempotent, so the client is disposed at most once.
        /// </summary>
        private bool blnDisposed = false;

        /// <summary>
        /// Tells SNS that Message is a JSON object with one string per platform key plus a default
        /// entry, not a single text for all platforms.
        /// </summary>
        private const string MESSAGE_STRUCTURE = "json";
        public AWSConnector(string strAccessKeyId, string strSecretKey, RegionEndpoint region)
        {
            // Explicit credentials are used only when both values are non-empty; otherwise the
            // SDK's default credential lookup for the region applies.
            if (!string.IsNullOrEmpty(strAccessKeyId) && !string.IsNullOrEmpty(strSecretKey))
                _snsServiceClient = new AmazonSimpleNotificationServiceClient(strAccessKeyId, strSecretKey, region);
            else
                _snsServiceClient = new AmazonSimpleNotificationServiceClient(region);

        }
        public string CreateDeviceEndpoint(string strToken, string strAppPlatformArn, string strUserID)
        {
            try
            {
                var endpointResponse = _snsServiceClient.CreatePlatformEndpoint(new CreatePlatformEndpointRequest
                {
                    Token = strToken,
                    PlatformApplicationArn = strAppPlatformArn,
                    CustomUserData = strUserID
                });

                // The ARN is returned when the status is OK or when any ARN came back; only a
                // non-OK response with no ARN reaches the empty string.
                if ((endpointResponse.HttpStatusCode == System.Net.HttpStatusCode.OK) || (!string.IsNullOrEmpty(endpointResponse.EndpointArn)))
                    return endpointResponse.EndpointArn;
            }
            catch (Exception)
            {
                throw;
            }
            // An empty string, not null, signals that no endpoint ARN was obtained.
            return string.Empty;
        }

        public bool DeleteDeviceEndpoint(string strEndPointArn)
        {
            bool blnEndPointDeleted = false;
            try
            {
                // A non-OK status returns false; a missing endpoint or any other SDK error throws.
                if (_snsServiceClient.DeleteEndpoint(new DeleteEndpointRequest { EndpointArn = strEndPointArn }).HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    blnEndPointDeleted = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return blnEndPointDeleted;
        }

        public IDictionary<string, string> GetDeviceEndpointAttributes(string strEndPointArn)
        {
            // Starting with an empty dictionary means a non-OK response returns empty rather than
            // null.
            IDictionary<string, string> dictEndpointAttributes = new Dictionary<string, string>();
            try
            {
                var endPointAttributesResponse = _snsServiceClient.GetEndpointAttributes(new GetEndpointAttributesRequest { EndpointArn = strEndPointArn });
                if ((endPointAttributesResponse.HttpStatusCode == System.Net.HttpStatusCode.OK))
                {
                    dictEndpointAttributes = endPointAttributesResponse.Attributes;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return dictEndpointAttributes;
        }

        /// <summary>
        /// Use this overload when the caller does not need to know why no attributes came back.
        /// </summary>
        public IDictionary<string, string> TryGetDeviceEndpointAttributes(string strEndPointArn)
        {
            bool blnEndpointMissing;
            return TryGetDeviceEndpointAttributes(strEndPointArn, out blnEndpointMissing);
        }

        /// <summary>
        /// Null results are told apart by blnEndpointMissing. It is true for a blank ARN or when
        /// SNS reports not found or invalid parameter. It is false for a non-OK status or another
        /// SNS error. Exceptions outside the SNS service hierarchy still propagate.
        /// </summary>
        public IDictionary<string, string> TryGetDeviceEndpointAttributes(string strEndPointArn, out bool blnEndpointMissing)
        {
            blnEndpointMissing = false;
            if (string.IsNullOrWhiteSpace(strEndPointArn))
            {
                blnEndpointMissing = true;
                return null;
            }

            try
            {
                var endPointAttributesResponse = _snsServiceClient.GetEndpointAttributes(new GetEndpointAttributesRequest { EndpointArn = strEndPointArn });
                if (endPointAttributesResponse.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    return null;
                }
                return endPointAttributesResponse.Attributes;
            }
            catch (NotFoundException)
            {
                blnEndpointMissing = true;
                return null;
            }
            catch (InvalidParameterException)
            {
                blnEndpointMissing = true;
                return null;
            }
            catch (AmazonSimpleNotificationServiceException)
            {
                // The two specific exceptions derive from this base type, so they must be caught
                // first; otherwise missing endpoints would not set the flag.
                return null;
            }
        }

        /// <summary>
        /// This delete is idempotent: a blank ARN, a missing endpoint or an invalid ARN all count
        /// as deleted and return true. It returns false only for a non-OK status, and other SNS
        /// errors still throw.
        /// </summary>
        public bool TryDeleteDeviceEndpoint(string strEndPointArn)
        {
            if (string.IsNullOrWhiteSpace(strEndPointArn))
            {
                return true;
            }

            try
            {
                return _snsServiceClient.DeleteEndpoint(new DeleteEndpointRequest { EndpointArn = strEndPointArn }).HttpStatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (NotFoundException)
            {
                return true;
            }
            catch (InvalidParameterException)
            {
                return true;
            }
        }

        /// <summary>
        /// Follows the same idempotent rules as TryDeleteDeviceEndpoint, applied to a topic
        /// subscription ARN.
        /// </summary>
        public bool TryUnSubscribeTopic(string strSubscriptionArn)
        {
            if (string.IsNullOrWhiteSpace(strSubscriptionArn))
            {
                return true;
            }

            try
            {
                return _snsServiceClient.Unsubscribe(new UnsubscribeRequest { SubscriptionArn = strSubscriptionArn }).HttpStatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (NotFoundException)
            {
                return true;
            }
            catch (InvalidParameterException)
            {
                return true;
            }
        }

        public bool SetDeviceEndpointAttributes(string strEndPointArn, Dictionary<string, string> dictAttributes)
        {
            bool blnAttributesSet = false;
            try
            {
                // The dictionary is sent as given; the result is true only for an OK status, and
                // errors propagate.
                if (_snsServiceClient.SetEndpointAttributes(new SetEndpointAttributesRequest
                {
                    EndpointArn = strEndPointArn,
                    Attributes = dictAttributes
                }).HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    blnAttributesSet = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return blnAttributesSet;
        }

        public bool PushNotification(string strEndPointArn, string strSubject, SNSDevicePlatfrom devicePlatform, object objMessage)
        {
            bool blnMessagePushed = false;
            try
            {
                PublishResponse publishResponse = _snsServiceClient.Publish(new PublishRequest
                {
                    Subject = strSubject,
                    TargetArn = strEndPointArn,
                    Message = GetFormattedMessage(devicePlatform, objMessage),
                    MessageStructure = MESSAGE_STRUCTURE
                });

                // Success needs both an OK status and a non-empty message ID; an OK response
                // without an ID still returns false.
                if (publishResponse.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK)
                    && !string.IsNullOrEmpty(publishResponse.MessageId))
                {
                    blnMessagePushed = true;
                }

            }
            catch (Exception)
            {
                throw;
            }
            return blnMessagePushed;

        }

        private string GetFormattedMessage(SNSDevicePlatfrom devicePlatform, object objMessage)
        {
            string strMessageInJSONFormat = string.Empty;
            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            try
            {
                // For APNS with an object whose Message is "Hi", this gives
                // {"APNS":"{\"aps\":{\"message\":\"Hi\"}}","default":"Hi"}. The platform payload
                // is a nested JSON string with camelCase names. The enum name is used verbatim as
                // the key. A non-string Message property throws InvalidCastException, and no such
                // property gives a null default.
                strMessageInJSONFormat = JsonConvert.SerializeObject(new Dictionary<string, string>() {
                    {string.Format("{0}",devicePlatform.ToString()) ,
                    JsonConvert.SerializeObject(new Dictionary<string,object>{
                        {GetMessagePropertyName(devicePlatform),objMessage}
                    },jsonSerializerSettings)},
                    {"default",GetPropertyValue<string>(objMessage,"Message")}});
            }
            catch (Exception)
            {
                throw;
            }
            return strMessageInJSONFormat;
        }

        /// <summary>
        /// A platform value not listed here falls through to an empty string, which then becomes
        /// the inner payload key.
        /// </summary>
        private string GetMessagePropertyName(SNSDevicePlatfrom devicePlatform)
        {
            string strReturn = string.Empty;
            switch (devicePlatform)
            {
                case SNSDevicePlatfrom.GCM:
                    strReturn = "data";
                    break;
                case SNSDevicePlatfrom.APNS:
                case SNSDevicePlatfrom.APNS_SANDBOX:
                    strReturn = "aps";
                    break;
                case SNSDevicePlatfrom.ADM:
                    strReturn = "data";
                    break;
            }
            return strReturn;
        }

        private T GetPropertyValue<T>(object reqObj, string propertyName)
        {
            IList<PropertyInfo> lstProps = new List<PropertyInfo>(reqObj.GetType().GetProperties());
            for (int i = 0; i < lstProps.Count; i++)
            {
                // Both names are lower-cased, so message, Message and MESSAGE all match. The first
                // match wins, and no match gives default(T), which is null for string. reqObj must
                // not be null.
                if (lstProps[i].Name.ToLower().Equals(propertyName.ToLower()))
                {
                    return (T)lstProps[i].GetValue(reqObj);
                }
            }
            return default(T);

        }

        /// <summary>
        /// Builds the same request and applies the same success rule as PushNotification, but
        /// awaits PublishAsync instead of blocking.
        /// </summary>
        public async Task<bool> PushNotificationAsync(string strEndPointArn, string strSubject, SNSDevicePlatfrom devicePlatform, object objMessage)
        {
            bool blnMessagePushed = false;
            try
            {
                PublishResponse publishResponse = await _snsServiceClient.PublishAsync(new PublishRequest
                {
                    Subject = strSubject,
                    TargetArn = strEndPointArn,
                    Message = GetFormattedMessage(devicePlatform, objMessage),
                    MessageStructure = MESSAGE_STRUCTURE
                });
                if (publishResponse.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK)
                    && !string.IsNullOrEmpty(publishResponse.MessageId))
                {
                    blnMessagePushed = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return blnMessagePushed;
        }
        
        /// <summary>
        /// The protocol text is passed to SNS unchanged. The result is the subscription ARN on an
        /// OK status and an empty string otherwise.
        /// </summary>
        public string SubscribeTopic(string strTopicArn,string strProtocal,string strDeviceEndPointArn)
        {
            string strSubscriptionArn = string.Empty;
            try
            {
                var getResponse = _snsServiceClient.Subscribe(new SubscribeRequest { TopicArn=strTopicArn, Endpoint = strDeviceEndPointArn, Protocol = strProtocal });
                if(getResponse.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                {
                    strSubscriptionArn = getResponse.SubscriptionArn;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return strSubscriptionArn;

        }
        /// <summary>
        /// Unlike TryUnSubscribeTopic, a missing or invalid subscription raises the SNS exception
        /// here.
        /// </summary>
        public bool UnSubscribeTopic(string strSubscriptionArn)
        {
            bool blnTopicUnSubscribed = false;
            try
            {
                if(_snsServiceClient.Unsubscribe(new UnsubscribeRequest { SubscriptionArn=strSubscriptionArn }).HttpStatusCode.Equals(System.Net.HttpStatusCode.OK))
                {
                    blnTopicUnSubscribed = true;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return blnTopicUnSubscribed;
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops any finalizer a derived class adds from running once the client has been
            // released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The client is released only when disposing is true, but blnDisposed is set either way,
        /// so later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (blnDisposed)
                return;
            if (disposing)
            {
                _snsServiceClient.Dispose();
            }
            blnDisposed = true;
        }
    }
}
