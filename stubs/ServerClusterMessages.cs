// Stand-in for the server cluster's messaging and request context: messages are recorded in the
// in-memory store and logged rather than sent to other servers.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity.Constant;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Model;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public enum MessageType
    {
        ContactMessage,
        CompanyMessage,
        ContactClientRecord,
        CompanyClientRecord,
        CategoryClientRecord
    }

    public enum ContactMessageType
    {
        OwnAdded,
        OwnUpdated,
        Update
    }

    public enum CompanyMessageType
    {
        OwnAdded,
        OwnUpdated,
        AddEntityRelation,
        RelationRemoved
    }

    public enum CategoryMessageType
    {
        AddEntityRelation,
        RemoveEntityRelation
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(MessageType messageType, object record)
        {
            MessageType = messageType;
            Record = record;
        }

        public MessageType MessageType { get; }

        public object Record { get; }

        public IList<Guid> ToUserIds { get; set; } = new List<Guid>();
    }

    public static class MessageConstants
    {
        public static class Contact
        {
            public const string OnNewMessageImpl = "Contact.OnNewMessageImpl";
            public const string OnUpdateMessageImpl = "Contact.OnUpdateMessageImpl";
        }

        public static class Company
        {
            public const string OnNewMessageImpl = "Company.OnNewMessageImpl";
            public const string OnUpdateMessageImpl = "Company.OnUpdateMessageImpl";
            public const string OnRelationMessageImpl = "Company.OnRelationMessageImpl";
        }
    }
}

namespace PELDEBEX.ServerCluster.Core
{
    /// <summary>
    /// A message as ProcessMessage.SendMessage received it.
    /// </summary>
    public class SentMessage
    {
        public string Topic { get; set; }
        public string Queue { get; set; }
        public MessageEventArgs Args { get; set; }
    }

    public static class ProcessMessage
    {
        private static readonly ILogger Log = AppLogger.CreateLogger(typeof(ProcessMessage));

        public static void SendMessage(string topic, string queue, MessageEventArgs args)
        {
            MemoryStore.Table<SentMessage>().Add(new SentMessage { Topic = topic, Queue = queue, Args = args });
            Log.LogDebug("Message {Type} to {Queue} on {Topic} for {Users} user(s)", args.MessageType, queue, topic, args.ToUserIds.Count);
        }
    }
}

namespace PELDEBEX.ServerCluster.Client
{
    public class ContactClientRecord
    {
        public ContactClientRecord(ContactOwner contactOwner, ContactMessageType messageType, Guid relatedId = default)
        {
            ContactOwner = contactOwner;
            MessageType = messageType;
            RelatedId = relatedId;
        }

        public ContactOwner ContactOwner { get; }
        public ContactMessageType MessageType { get; }
        public Guid RelatedId { get; }
    }

    public class CompanyClientRecord
    {
        public CompanyClientRecord(CompanyOwner companyOwner, CompanyMessageType messageType, Guid relatedId = default)
        {
            CompanyOwner = companyOwner;
            MessageType = messageType;
            RelatedId = relatedId;
        }

        public CompanyClientRecord(CompanyOwner companyOwner, CompanyMessageType messageType, EntityRelation entityRelation)
            : this(companyOwner, messageType)
        {
            EntityRelation = entityRelation;
        }

        public CompanyOwner CompanyOwner { get; }
        public CompanyMessageType MessageType { get; }
        public Guid RelatedId { get; }
        public EntityRelation EntityRelation { get; }
    }

    public class CategoryClientRecord
    {
        public CategoryClientRecord(Category category, CategoryMessageType messageType, EntityRelation entityRelation)
        {
            Category = category;
            MessageType = messageType;
            EntityRelation = entityRelation;
        }

        public Category Category { get; }
        public CategoryMessageType MessageType { get; }
        public EntityRelation EntityRelation { get; }
    }
}

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// Key/values that go with the current thread's requests.
    /// </summary>
    public static class ContextHeader
    {
        [ThreadStatic]
        private static Dictionary<string, object> _headers;

        public static void AddHeader(string key, object value) => (_headers ??= new Dictionary<string, object>())[key] = value;
    }

    public static class Constants
    {
        /// <summary>
        /// The parent id of top-level categories.
        /// </summary>
        public static readonly Guid RootCategoryId = Guid.Empty;

        public static class Key
        {
            public const string UserId = "UserId";
        }
    }

    public static class DataFormat
    {
        public const string CustomDateTime = "{0:yyyy-MM-dd HH:mm:ss.fff}";
    }
}
