/*
 * Settings for API key use and a set of model parameters: the key, model names, sampling values,
 * token and message limits, a streaming flag and a chunk size.
 */
namespace NorvaVel.Reports.Core.Models.Options
{
    /// <summary>
    /// Bound from the APISettings section. The Beltalor_ property names must match the configuration
    /// keys exactly, underscores included.
    /// </summary>
    public class APISettingsOptions
    {
        /// <summary>
        /// Section key used to locate this block in configuration; the binding depends on it
        /// matching the section name.
        /// </summary>
        public const string SECTION_NAME = "APISettings";
        public bool AllowAPIKeysForVDM { get; set; }
        public string Beltalor_APIKey { get; set; }
        public string Beltalor_model { get; set; }

        public string Beltalor_ChatModel { get; set; }
        public string Beltalor_AnalysisModel { get; set; }
        public string Beltalor_QueryModel { get; set; }

        /// <summary>
        /// Held as decimal, so configured fractions such as 0.7 keep their exact decimal form.
        /// </summary>
        public decimal Beltalor_temperature { get; set; }
        public decimal Beltalor_top_p { get; set; }
        /// <summary>
        /// int and bool properties left out of configuration bind to 0 and false.
        /// </summary>
        public int Beltalor_max_tokens { get; set; }
        public decimal Beltalor_presence_penalty { get; set; }
        public decimal Beltalor_frequency_penalty { get; set; }
        public string Beltalor_Content { get; set; }
        public int Beltalor_MaxMessages { get; set; }
        public bool Beltalor_Streaming { get; set; }
        public int Beltalor_KnowledgeChunkSize { get; set; }    
    }
}
