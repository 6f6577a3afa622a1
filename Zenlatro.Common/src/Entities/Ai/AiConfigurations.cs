/*
 * Models a nested settings tree. AiConfigurations holds KernelMemory, which holds KernelServices,
 * which in turn holds one settings object per external service. Every class has only a
 * parameterless constructor and get/set properties, so nothing is built eagerly. Each nested
 * reference stays null until a caller assigns it, and a reader must check every level, from
 * KernelMemory through Services to the service object.
 */
namespace Zenlatro.Common.Entities.Ai
{
    public class AiConfigurations
    {
        public AiConfigurations() { }

        public KernelMemory KernelMemory { get; set; }

    }
    public class KernelMemory
    {
        public KernelMemory() { }

        public KernelServices Services { get; set; }
    }
    public class KernelServices
    {
        public KernelServices() { }

        public Bing Bing { get; set; }
        public AzureSpeech AzureSpeech { get; set; }
        public ContentSafety ContentSafety { get; set; }
        public AzureDocumentIntelligence AzureDocumentIntelligence { get; set; }
        public AzureOpenAIText AzureOpenAIText { get; set; }
        public AzureOpenAIImage AzureOpenAIImage { get; set; }
        public AzureOpenAIEmbedding AzureOpenAIEmbedding { get; set; }
        public AzureOpenAIWhisper AzureOpenAIWhisper { get; set; }
    }

    public class Bing
    {
        public Bing() { }
        public string Key { get; set; }
        public string Endpoint { get; set; }
    }

    public class AzureSpeech
    {
        public AzureSpeech() { }
        public string Region { get; set; }
        public string Key { get; set; }
    }

    public class ContentSafety
    {
        public ContentSafety() { }
        /// <summary>
        /// Defaults to false, so content safety stays off unless a value of true is assigned.
        /// </summary>
        public bool Enabled { get; set; }
        public int ViolationThreshold { get; set; }
        public string Endpoint { get; set; }
        public string Key { get; set; }
    }

    public class AzureDocumentIntelligence
    {
        public AzureDocumentIntelligence() { }
        /// <summary>
        /// Defaults to false like ContentSafety.Enabled, and Extensions is left null unless
        /// assigned.
        /// </summary>
        public bool Enabled { get; set; }
        public string[] Extensions { get; set; }
        public string Key { get; set; }
        public string Endpoint { get; set; }
    }

    public class AzureOpenAIText
    {
        public AzureOpenAIText() { }
        public string Auth { get; set; }
        public string APIKey { get; set; }
        public string Endpoint { get; set; }
        public string Deployment { get; set; }
        public string APIType { get; set; }
        /// <summary>
        /// Starts at 1 rather than the int default of 0, so one retry is configured when no value
        /// is supplied. The image, embedding and whisper classes repeat this same default.
        /// </summary>
        public int MaxRetries { get; set; } = 1;
    }

    public class AzureOpenAIImage
    {
        public AzureOpenAIImage() { }
        public string Auth { get; set; }
        public string APIKey { get; set; }
        public string Endpoint { get; set; }
        public string Deployment { get; set; }
        public int MaxRetries { get; set; } = 1;
    }

    public class AzureOpenAIEmbedding
    {
        public AzureOpenAIEmbedding() { }
        public string Auth { get; set; }
        public string APIKey { get; set; }
        public string Endpoint { get; set; }
        public string Deployment { get; set; }
        public int MaxRetries { get; set; } = 1;
    }

    public class AzureOpenAIWhisper
    {

        public AzureOpenAIWhisper() { }
        public string Auth { get; set; }
        public string APIKey { get; set; }
        public string Endpoint { get; set; }
        public string Deployment { get; set; }
        public int MaxRetries { get; set; } = 1;
    }
}
