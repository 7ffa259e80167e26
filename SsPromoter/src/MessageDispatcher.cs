/*
 * Queues a toast through a broker: the toast id and associated app are serialized into a
 * queue-message command and sent with a 20-second request timeout, and the XML data in the reply
 * is parsed for its result. SendToastMessageAsync is the entry point; it yields true only when the
 * reply's result attribute is success, and false on a missing reply, any other result or any
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Lenovo.Modern.CoreTypes.Utilities;
using Lenovo.Modern.ImController.ImClient.Models;
using Lenovo.Modern.ImController.ImClient.Services;
using Lenovo.Modern.ImController.ImClient.Exceptions;
using EventLogger.Net;
using System.IO;
using System.Xml.Serialization;

namespace SsPromoter
{
    /// <summary>
    /// Maps the reply XML, a MessageRequestResult element whose result and description attributes
    /// fill the two properties.
    /// </summary>
    [XmlRoot(ElementName = "MessageRequestResult")]
    public sealed class ResponseInnerData
    {
        [XmlAttribute("result")]
        public string Result { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }
    }

    public class MessageDispatcher
    {
        public async Task<bool> SendToastMessageAsync(string toastGuid, string AssocAppPfn)
        {
            var message = GenerateMessage(toastGuid, AssocAppPfn);
            return await DispatchMessageAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Two layers of payload: the inner queue request is serialized to a string and carried as
        /// the command's Parameter inside a ContractRequest named by the shared contract constants.
        /// </summary>
        private ContractRequest GenerateMessage(string toastGuid, string assoc_app)
        {
            var queueMessageActionRequestInnerData = new MessageQueueRequest
            {
                //Build the inner data for the request
                Id = toastGuid,
                AssociatedApp = assoc_app,
                FileLocation = String.Empty,
                RequestingComponent = Constants._requestingComponent
            };
            string serializedInnerData = Serializer.Serialize(queueMessageActionRequestInnerData);

            //Puts the request message together for the ContractRequest dispatcher
            return new ContractRequest
            {
                Name = ContractConstants.Get.ContractName,
                Command = new ContractCommandRequest { Name = ContractConstants.Get.CommandNameQueueMessageAction, Parameter = serializedInnerData, RequestType = String.Empty }
            };
        }

        private async Task<bool> DispatchMessageAsync(ContractRequest contractRequest)
        {
            try
            {
                var requestAgent = new BrokerRequestAgent();

                using (var ctsRequestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    var taskInfo = await requestAgent.MakeRequestAsync(contractRequest, null, ctsRequestTimeout.Token).ConfigureAwait(false);

                    // A null task info or an empty TaskId means no task was created, so the method
                    // falls through to false.
                    if ((taskInfo != null) && (taskInfo.TaskId != Guid.Empty))
                    {
                        BrokerResponse response = await (taskInfo.ResponseRetreivalTask).ConfigureAwait(false);
                        var contractResponse = response?.Task.ContractResponse;
                        // A null response or a null contract response skips parsing and returns
                        // false.
                        if (response != null && contractResponse != null)
                        {
                            EtwLogger.WriteLog(EtwLogger.Level.Verbose, response.Task.ContractResponse.Response.Data);

                            XmlSerializer serializer = new XmlSerializer(typeof(ResponseInnerData));
                            TextReader reader = new StringReader(response.Task.ContractResponse.Response.Data);
                            // Malformed or unexpected XML makes Deserialize throw, which the catch
                            // below turns into false.
                            var responseInnerData = (ResponseInnerData)serializer.Deserialize(reader);

                            EtwLogger.WriteLog(EtwLogger.Level.Informational, "MessageRequestResult: " + responseInnerData.Description);

                            // The compare ignores case, so "Success" or "SUCCESS" also count; any
                            // other value, including a null Result, returns false.
                            if (string.Compare(responseInnerData.Result, "success", true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "Failed dispatch message: {0}", ex.Message);
            }
            return false;
        }
    }
}
