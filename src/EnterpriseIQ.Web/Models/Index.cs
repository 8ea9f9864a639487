/*
 * Data shapes for a skillset definition in JSON. SkillSetDto holds an ordered list of Skill
 * entries, and each Skill wires named inputs from sources to named outputs. SkillSetDto also
 * carries the cognitive services setting. SystemMessageDto is a separate message record for a
 * project. JsonProperty attributes map the @odata keys, which are not legal C# identifiers.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EnterpriseIQ.Web.Models
{
    public class CognitiveServices
    {
       
        [JsonProperty("@odata.type")]
        public string odatatype { get; set; }

        public string key { get; set; }

        public string description { get; set; }

    }

    public class HttpHeaders
    {
        /// <summary>
        /// Only this one header is modelled, and Newtonsoft ignores other keys in the JSON by
        /// default when deserializing.
        /// </summary>
        public string BlobContainerName { get; set; }
    }



    public class Input
    {
        public string name { get; set; }
        public string source { get; set; }
    }

    public class Output
    {
        public string name { get; set; }
        public string targetName { get; set; }
    }


    public class SkillSetDto
    {
        [JsonProperty("@odata.context")]
        public string odatacontext { get; set; }

        [JsonProperty("@odata.etag")]
        public string odataetag { get; set; }
        public string name { get; set; }

        public string description { get; set; }

        public List<Skill> skills { get; set; }

        public CognitiveServices cognitiveServices { get; set; }

        /// <summary>
        /// Typed as object so any JSON shape, null included, passes through without a dedicated
        /// class.
        /// </summary>
        public object knowledgeStore { get; set; }

        public object indexProjections { get; set; }

        public object encryptionKey { get; set; }
    }

    /// <summary>
    /// Holds the fields used by several skill kinds, chosen by odatatype, and the fields a kind
    /// doesn't use stay at their defaults. The nullable ints stay null when the JSON leaves them
    /// out. detectOrientation becomes false instead, so it cannot tell an absent value from an
    /// explicit false.
    /// </summary>
    public class Skill
    {
        [JsonProperty("@odata.type")]        
        public string odatatype { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string context { get; set; }
        public object textExtractionAlgorithm { get; set; }
        public string lineEnding { get; set; }
        public string defaultLanguageCode { get; set; }
        public bool detectOrientation { get; set; }
        public List<Input> inputs { get; set; }
        public List<Output> outputs { get; set; }

        public List<string> visualFeatures { get; set; }

        public List<string> details { get; set; }


        public string insertPreTag { get; set; }
        public string insertPostTag { get; set; }
        public string textSplitMode { get; set; }
        /// <summary>
        /// Null means the JSON left this value out or set it to null.
        /// </summary>
        public int? maximumPageLength { get; set; }
        public int? pageOverlapLength { get; set; }
        public int? maximumPagesToTake { get; set; }
        public object defaultCountryHint { get; set; }

        public object modelVersion { get; set; }
        public List<string> categories { get; set; }
        public object minimumPrecision { get; set; }

        public string uri { get; set; }
        public string httpMethod { get; set; }

        public string timeout { get; set; }
        public int? batchSize { get; set; }
        public object degreeOfParallelism { get; set; }
        public HttpHeaders httpHeaders { get; set; }
    }


    /// <summary>
    /// Tied to a project through projectid, and type separates kinds of message.
    /// </summary>
    public class SystemMessageDto
    {
        public string id { get; set; }
        public string projectid { get; set; }
        public string type { get; set; }
        public string message { get; set; }
    }



}
