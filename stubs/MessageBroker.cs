// Stand-in for the message broker client that MessageDispatcher uses; the client can't be had and
// its service is a host. The broker hands a queue request to the app that shows the message: this
// stand-in does that part in-process and answers for it.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Lenovo.Modern.ImController.ImClient.Exceptions;
using Lenovo.Modern.ImController.ImClient.Models;

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "Messaging";
        public string CommandNameQueueMessageAction => "QueueMessage";
    }
}

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    public class MessageQueueRequest
    {
        public string Id { get; set; }
        public string AssociatedApp { get; set; }
        public string FileLocation { get; set; }
        public string RequestingComponent { get; set; }
    }
}

namespace Lenovo.Modern.CoreTypes.Utilities
{
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}

namespace Lenovo.Modern.ImController.ImClient.Exceptions
{
    public class BrokerRequestException : Exception
    {
        public BrokerRequestException(string message) : base(message) { }
    }
}

namespace Lenovo.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string Name { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
        public string RequestType { get; set; }
    }

    public class ResponseData
    {
        public string Data { get; set; }
    }

    public class ContractResponse
    {
        public ResponseData Response { get; set; }
    }

    public class BrokerTask
    {
        public ContractResponse ContractResponse { get; set; }
    }

    public class BrokerResponse
    {
        public BrokerTask Task { get; set; }
    }

    public class BrokerTaskInfo
    {
        public Guid TaskId { get; set; }
        public Task<BrokerResponse> ResponseRetreivalTask { get; set; }
    }
}

namespace Lenovo.Modern.ImController.ImClient.Services
{
    public class BrokerRequestAgent
    {
        /// <summary>
        /// A queue request with an Id and an associated app succeeds; anything else fails.
        /// </summary>
        public Task<BrokerTaskInfo> MakeRequestAsync(ContractRequest request, object eventHandler, CancellationToken cancellationToken)
        {
            if (request?.Command == null)
            {
                throw new BrokerRequestException("No contract command to send.");
            }

            MessageQueueRequest message = null;
            if (request.Name == ContractConstants.Get.ContractName && request.Command.Name == ContractConstants.Get.CommandNameQueueMessageAction)
            {
                try
                {
                    message = (MessageQueueRequest)new XmlSerializer(typeof(MessageQueueRequest)).Deserialize(new StringReader(request.Command.Parameter));
                }
                catch (InvalidOperationException)
                {
                }
            }

            string data = string.IsNullOrEmpty(message?.Id) || string.IsNullOrEmpty(message.AssociatedApp)
                ? "<MessageRequestResult result=\"failure\" description=\"Not a message queue request.\"/>"
                : $"<MessageRequestResult result=\"success\" description=\"Message {message.Id} queued for {message.AssociatedApp}.\"/>";
            var response = new BrokerResponse { Task = new BrokerTask { ContractResponse = new ContractResponse { Response = new ResponseData { Data = data } } } };
            return Task.FromResult(new BrokerTaskInfo { TaskId = Guid.NewGuid(), ResponseRetreivalTask = Task.FromResult(response) });
        }
    }
}
