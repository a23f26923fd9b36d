/*
 * Defines the data contracts exchanged with the support service: one request type carrying the
 * signed license, machine identity and an action with optional details, and response types for
 * tickets and their messages, presence, help articles, assistant answers and contact settings.
 * Each member is mapped to a camel-case JSON name through DataMember. Members marked
 * EmitDefaultValue false are left out of the JSON when they hold their type's default, which is
 * null for strings, lists and nullable types; members without it are always written. Every support
 * call returns the single SupportResponse envelope.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>
    /// Request sent for each support action; apart from Action, Machine and AppVersion, its fields
    /// are optional and left out when null.
    /// </summary>
    [DataContract]
    public sealed class SupportRequest
    {
        [DataMember(Name = "license", EmitDefaultValue = false)]
        public SignedLicense License { get; set; }

        /// <summary>
        /// Only null counts as the default here, so an empty Action is still written as an empty
        /// string.
        /// </summary>
        [DataMember(Name = "action", EmitDefaultValue = false)]
        public string Action { get; set; } = string.Empty;

        [DataMember(Name = "ticketId", EmitDefaultValue = false)]
        public string TicketId { get; set; }

        [DataMember(Name = "subject", EmitDefaultValue = false)]
        public string Subject { get; set; }

        [DataMember(Name = "category", EmitDefaultValue = false)]
        public string Category { get; set; }

        [DataMember(Name = "priority", EmitDefaultValue = false)]
        public string Priority { get; set; }

        [DataMember(Name = "text", EmitDefaultValue = false)]
        public string Text { get; set; }

        [DataMember(Name = "contactName", EmitDefaultValue = false)]
        public string ContactName { get; set; }

        [DataMember(Name = "phone", EmitDefaultValue = false)]
        public string Phone { get; set; }

        [DataMember(Name = "email", EmitDefaultValue = false)]
        public string Email { get; set; }

        /// <summary>
        /// Defaults to an empty identity rather than null, so it is written unless set to null.
        /// </summary>
        [DataMember(Name = "machine", EmitDefaultValue = false)]
        public MachineIdentity Machine { get; set; } = new MachineIdentity();

        [DataMember(Name = "appVersion", EmitDefaultValue = false)]
        public string AppVersion { get; set; } = string.Empty;

        [DataMember(Name = "companyName", EmitDefaultValue = false)]
        public string CompanyName { get; set; }

        [DataMember(Name = "branchCode", EmitDefaultValue = false)]
        public string BranchCode { get; set; }

        [DataMember(Name = "source", EmitDefaultValue = false)]
        public string Source { get; set; }

        [DataMember(Name = "remoteId", EmitDefaultValue = false)]
        public string RemoteId { get; set; }

        [DataMember(Name = "remotePassword", EmitDefaultValue = false)]
        public string RemotePassword { get; set; }

        /// <summary>
        /// A null list is omitted entirely; an empty list is written as an empty array.
        /// </summary>
        [DataMember(Name = "history", EmitDefaultValue = false)]
        public List<string> History { get; set; }

        [DataMember(Name = "questionId", EmitDefaultValue = false)]
        public string QuestionId { get; set; }

        [DataMember(Name = "articleId", EmitDefaultValue = false)]
        public string ArticleId { get; set; }

        /// <summary>
        /// Nullable so that false is still sent; only null is omitted.
        /// </summary>
        [DataMember(Name = "helpful", EmitDefaultValue = false)]
        public bool? Helpful { get; set; }

        [DataMember(Name = "typing", EmitDefaultValue = false)]
        public bool? Typing { get; set; }

        [DataMember(Name = "callbackWhen", EmitDefaultValue = false)]
        public string CallbackWhen { get; set; }

        /// <summary>
        /// Nullable, so any set value, 0 included, is sent and only null is omitted.
        /// </summary>
        [DataMember(Name = "rating", EmitDefaultValue = false)]
        public int? Rating { get; set; }

        /// <summary>
        /// The data-contract serializers create objects without running constructors or property
        /// initializers, so this hook restores the non-null defaults before members are read;
        /// fields absent from the incoming JSON keep them.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext _)
        {
            Machine = new MachineIdentity();
            Action = AppVersion = string.Empty;
        }
    }

    /// <summary>
    /// One message in a ticket conversation; FromSupport and AtUtc are always written. This and the
    /// other response types have no OnDeserializing hook, so when read by a data-contract
    /// serializer their string.Empty initializers do not run and absent members stay null.
    /// </summary>
    [DataContract]
    public sealed class SupportMessageDto
    {
        [DataMember(Name = "fromSupport")]
        public bool FromSupport { get; set; }

        [DataMember(Name = "author", EmitDefaultValue = false)]
        public string Author { get; set; } = string.Empty;

        [DataMember(Name = "text", EmitDefaultValue = false)]
        public string Text { get; set; } = string.Empty;

        [DataMember(Name = "atUtc")]
        public DateTime AtUtc { get; set; }
    }

    /// <summary>
    /// Ticket summary that also carries its conversation when Messages is filled.
    /// </summary>
    [DataContract]
    public sealed class SupportTicketDto
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Written even when 0, as are the timestamps, flags and Rating below that lack
        /// EmitDefaultValue false.
        /// </summary>
        [DataMember(Name = "number")]
        public int Number { get; set; }

        [DataMember(Name = "subject", EmitDefaultValue = false)]
        public string Subject { get; set; } = string.Empty;

        [DataMember(Name = "category", EmitDefaultValue = false)]
        public string Category { get; set; } = string.Empty;

        [DataMember(Name = "priority", EmitDefaultValue = false)]
        public string Priority { get; set; } = string.Empty;

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; } = string.Empty;

        [DataMember(Name = "source", EmitDefaultValue = false)]
        public string Source { get; set; } = string.Empty;

        [DataMember(Name = "branchCode", EmitDefaultValue = false)]
        public string BranchCode { get; set; } = string.Empty;

        [DataMember(Name = "machineName", EmitDefaultValue = false)]
        public string MachineName { get; set; } = string.Empty;

        [DataMember(Name = "createdAtUtc")]
        public DateTime CreatedAtUtc { get; set; }

        [DataMember(Name = "updatedAtUtc")]
        public DateTime UpdatedAtUtc { get; set; }

        [DataMember(Name = "channel", EmitDefaultValue = false)]
        public string Channel { get; set; } = string.Empty;

        [DataMember(Name = "chatState", EmitDefaultValue = false)]
        public string ChatState { get; set; } = string.Empty;

        [DataMember(Name = "agentName", EmitDefaultValue = false)]
        public string AgentName { get; set; } = string.Empty;

        [DataMember(Name = "hasNewReply")]
        public bool HasNewReply { get; set; }

        [DataMember(Name = "remoteId", EmitDefaultValue = false)]
        public string RemoteId { get; set; }

        /// <summary>
        /// Nullable, so it is left out of the JSON when unset instead of being written as
        /// DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "remoteSharedAtUtc", EmitDefaultValue = false)]
        public DateTime? RemoteSharedAtUtc { get; set; }


        /// <summary>
        /// Null omits the conversation; callers reading it must allow for null.
        /// </summary>
        [DataMember(Name = "messages", EmitDefaultValue = false)]
        public List<SupportMessageDto> Messages { get; set; }

        [DataMember(Name = "agentTyping")]
        public bool AgentTyping { get; set; }

        [DataMember(Name = "callbackWhen", EmitDefaultValue = false)]
        public string CallbackWhen { get; set; } = string.Empty;

        /// <summary>
        /// Null omits the field, while a value of 0 is still sent.
        /// </summary>
        [DataMember(Name = "queuePosition", EmitDefaultValue = false)]
        public int? QueuePosition { get; set; }

        [DataMember(Name = "remoteRequested")]
        public bool RemoteRequested { get; set; }

        [DataMember(Name = "rating")]
        public int Rating { get; set; }
        [DataMember(Name = "escalated")]
        public bool Escalated { get; set; }
    }

    /// <summary>
    /// Availability counts and the assistant flag; all three are always written.
    /// </summary>
    [DataContract]
    public sealed class SupportPresenceDto
    {
        [DataMember(Name = "engineersOnline")]
        public int EngineersOnline { get; set; }

        [DataMember(Name = "chatsWaiting")]
        public int ChatsWaiting { get; set; }

        [DataMember(Name = "aiAvailable")]
        public bool AiAvailable { get; set; }
    }

    /// <summary>
    /// Help article; Id and Title are always written, while Category and Body are left out when
    /// null.
    /// </summary>
    [DataContract]
    public sealed class SupportArticleDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; } = string.Empty;

        [DataMember(Name = "title")]
        public string Title { get; set; } = string.Empty;

        [DataMember(Name = "category", EmitDefaultValue = false)]
        public string Category { get; set; } = string.Empty;

        [DataMember(Name = "body", EmitDefaultValue = false)]
        public string Body { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reply to an assistant question, matched by QuestionId; Articles is omitted when null.
    /// </summary>
    [DataContract]
    public sealed class AssistantAnswerDto
    {
        [DataMember(Name = "questionId")]
        public string QuestionId { get; set; } = string.Empty;

        [DataMember(Name = "answer")]
        public string Answer { get; set; } = string.Empty;

        [DataMember(Name = "confident")]
        public bool Confident { get; set; }

        [DataMember(Name = "usedAi")]
        public bool UsedAi { get; set; }

        [DataMember(Name = "articles", EmitDefaultValue = false)]
        public List<SupportArticleDto> Articles { get; set; }
    }

    /// <summary>
    /// Contact and remote-help settings returned by the service; each string is left out of the
    /// JSON when null.
    /// </summary>
    [DataContract]
    public sealed class SupportConfigDto
    {
        [DataMember(Name = "helperUrl", EmitDefaultValue = false)]
        public string HelperUrl { get; set; } = string.Empty;

        [DataMember(Name = "helperSha256", EmitDefaultValue = false)]
        public string HelperSha256 { get; set; } = string.Empty;

        [DataMember(Name = "relayHost", EmitDefaultValue = false)]
        public string RelayHost { get; set; } = string.Empty;

        [DataMember(Name = "relayKey", EmitDefaultValue = false)]
        public string RelayKey { get; set; } = string.Empty;

        [DataMember(Name = "phone", EmitDefaultValue = false)]
        public string Phone { get; set; } = string.Empty;

        [DataMember(Name = "email", EmitDefaultValue = false)]
        public string Email { get; set; } = string.Empty;

        [DataMember(Name = "whatsApp", EmitDefaultValue = false)]
        public string WhatsApp { get; set; } = string.Empty;

        [DataMember(Name = "hours", EmitDefaultValue = false)]
        public string Hours { get; set; } = string.Empty;
    }

    /// <summary>
    /// Envelope for every support action: Ok and Error report the outcome, and each payload member
    /// below is optional and omitted when null.
    /// </summary>
    [DataContract]
    public sealed class SupportResponse
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        [DataMember(Name = "config", EmitDefaultValue = false)]
        public SupportConfigDto Config { get; set; }

        [DataMember(Name = "tickets", EmitDefaultValue = false)]
        public List<SupportTicketDto> Tickets { get; set; }

        [DataMember(Name = "ticket", EmitDefaultValue = false)]
        public SupportTicketDto Ticket { get; set; }

        [DataMember(Name = "presence", EmitDefaultValue = false)]
        public SupportPresenceDto Presence { get; set; }

        [DataMember(Name = "assistant", EmitDefaultValue = false)]
        public AssistantAnswerDto Assistant { get; set; }

        [DataMember(Name = "article", EmitDefaultValue = false)]
        public SupportArticleDto Article { get; set; }

        [DataMember(Name = "articles", EmitDefaultValue = false)]
        public List<SupportArticleDto> Articles { get; set; }
    }
}
